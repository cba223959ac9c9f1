/*
 * Checks xyFunction interpolation directly, and through a live server checks two design rules.
 * Outside the design band the filter applies the correction of the nearer band edge, and a design
 * that the sanity check rejects becomes a pass-through.
 */
using Agilent.Api.DspMath;
using Agilent.Api.N6030A.Corrections;
using Xunit;

namespace CorrectionServer.Tests
{
    /// <summary>The rules that the jobs rest on: interpolation, the design band, the sanity check.</summary>
    public class DesignRuleTests
    {
        const float Fs = 1.25e9f;

        [Fact]
        public void InterpolationIsLinearBetweenPointsAndHoldsTheEnds()
        {
            // Points (1,10), (2,20), (4,0): fofx(3) lies halfway between 2 and 4, so it is 20 +
            // 0.5·(0 − 20) = 10.
            xyFunction f = new xyFunction(new double[] { 1, 2, 4 }, new double[] { 10, 20, 0 });
            Assert.Equal(10, f.fofx(1));
            Assert.Equal(15, f.fofx(1.5));
            Assert.Equal(10, f.fofx(3));
            Assert.Equal(0, f.fofx(4));
            // Below the first x the first y is held (10); above the last x the last y is held (0).
            Assert.Equal(10, f.fofx(-5));
            Assert.Equal(0, f.fofx(9));

            xyFunction empty = new xyFunction(new float[0], new float[0]);
            Assert.Equal(0, empty.Xmin);
            Assert.Equal(0, empty.Xmax);
            Assert.Equal(0, empty.fofx(3));
        }

        [Fact]
        public void OutsideTheDesignBandTheCorrectionOfTheNearerEdgeHolds()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // The triples are (0 Hz, gain 1, phase 0) and (625e6 Hz, gain 2, phase 0). At
                // 0.125·Fs = 156.25e6 Hz the gain is 1 + 156.25/625 = 1.25, and at 0.25·Fs it is
                // 1.5.
                s.ResponseInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, 0, 1, 0, 625e6f, 2, 0);
                float[] taps = s.Taps(0.125f, 0.25f, 64);
                double T = 1 / Fs + 66e-12;
                double low = 1 / (1.25 * Server.Sinc(0.125 * Fs, T));
                double high = 1 / (1.5 * Server.Sinc(0.25 * Fs, T));
                // Frequencies 0 and 0.0625 lie below the band edge 0.125, so they expect the
                // low-edge value; 0.375 and 0.5 lie above 0.25, so they expect the high-edge
                // value.
                Assert.Equal(low, Server.Magnitude(taps, 0), 3);
                Assert.Equal(low, Server.Magnitude(taps, 0.0625), 3);
                Assert.Equal(high, Server.Magnitude(taps, 0.375), 3);
                Assert.Equal(high, Server.Magnitude(taps, 0.5), 3);
            }
        }

        [Fact]
        public void RejectedDesignIsReplacedByAPassThrough()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // A gain of 0.001 at both ends gives an inverse near 1000. The test expects the
                // sanity check to reject such a design.
                s.ResponseInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, 0, 0.001f, 0, 625e6f, 0.001f, 0);
                float[] taps = s.Taps(0, 0.5f, 63);
                // The pass-through puts a single 1 at index Length/2 = 31 of 63 taps, so the taps
                // sum to 1.
                Assert.Equal(1f, taps[31]);
                Assert.Equal(1f, System.Linq.Enumerable.Sum(taps));
            }
        }
    }
}
