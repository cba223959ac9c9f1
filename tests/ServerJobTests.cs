/*
 * Each test starts its own server, reads the handshake status, then drives one kind of request. It
 * checks the answers against values computed in the test from Sinc and from the data it sent. The
 * tests expect a default data set of 251 points, spaced 2.5e6 Hz from 0 up to 625e6 Hz (Fs/2),
 * whose reported gain is the sinc for the version's excess width.
 */
using Agilent.Api.N6030A.Corrections;
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace CorrectionServer.Tests
{
    /// <summary>One test a job, through the built server.</summary>
    public class ServerJobTests
    {
        const float Fs = 1.25e9f;

        [Theory]
        [InlineData(160, 66e-12)]
        [InlineData(100, 50e-12)]
        public void StartLoadsTheDataSetOfTheModelVersion(int version, double excessWidth)
        {
            using (Server s = new Server(version))
            {
                Assert.Equal(ServerReturnCode.OK, s.Status());
                // Index 250 is the last of the 251 points, at Fs/2.
                float[] last = s.ResponseQuery()[250];
                Assert.Equal(625e6f, last[0]);
                Assert.Equal(Server.Sinc(625e6, 1 / Fs + excessWidth), last[1], 5);
            }
        }

        [Fact]
        public void ServerEndsWhenItsParentEnds()
        {
            Process parent = Process.Start("sleep", "60");
            // A sleep process is given as the parent. Killing it must make the server exit within
            // 10 seconds.
            using (Server s = new Server(160, parent.Id))
            {
                Assert.Equal(ServerReturnCode.OK, s.Status());
                parent.Kill();
                parent.WaitForExit();
                Assert.True(s.Proc.WaitForExit(10000));
            }
        }

        [Fact]
        public void ResponseInfoIsReadBackInterpolatedTimesTheSinc()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // For gain points (0, 1) and (500e6, 3), interpolation at 250e6 gives 1 + 0.5·2 =
                // 2, and the phase gives 0.5·0.5 = 0.25. The query reports the gain times the sinc
                // and the phase unchanged.
                Assert.Equal(ServerReturnCode.OK, s.ResponseInfo(CorrChannel.One, CorrAnalogPath.SingleEnded, 250,
                    0, 1, 0, 500e6f, 3, 0.5f));
                // StateInfo selects which stored response the following query reports.
                Assert.Equal(ServerReturnCode.OK, s.StateInfo(CorrChannel.One, CorrAnalogPath.SingleEnded, 250, Fs));
                float[][] points = s.ResponseQuery();
                Assert.Equal(251, points.Length);
                float[] p = points[125];
                Assert.Equal(250e6f, p[0]);
                Assert.Equal(2 * Server.Sinc(250e6, 1 / Fs + 66e-12), p[1], 5);
                Assert.Equal(0.25, p[2], 5);
            }
        }

        [Fact]
        public void ExcessWidthShowsInThatChannelsQuery()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // The width is set for channel Two only, so channel One still expects the 66e-12
                // default.
                Assert.Equal(ServerReturnCode.OK, s.ExcessWidth(CorrChannel.Two, 200e-12f));
                s.StateInfo(CorrChannel.Two, CorrAnalogPath.Differential, 0, Fs);
                Assert.Equal(Server.Sinc(625e6, 1 / Fs + 200e-12), s.ResponseQuery()[250][1], 5);
                s.StateInfo(CorrChannel.One, CorrAnalogPath.Differential, 0, Fs);
                Assert.Equal(Server.Sinc(625e6, 1 / Fs + 66e-12), s.ResponseQuery()[250][1], 5);
            }
        }

        [Fact]
        public void StateInfoWithAndWithoutTheDdsBlockKeepsTheStreamAligned()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // A Dds StateInfo is followed by a plain one. A misaligned stream would break the
                // second status or the query.
                Assert.Equal(ServerReturnCode.OK, s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Amplified, 500, Fs, OptionalBehavior.Dds));
                Assert.Equal(ServerReturnCode.OK, s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Amplified, 500, Fs));
                Assert.Equal(251, s.ResponseQuery().Length);
            }
        }

        [Fact]
        public void ResponseQueryAnswersPointsOrNotFound()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                float[][] points = s.ResponseQuery();
                Assert.Equal(251, points.Length);
                // Point 1 at 2.5e6 Hz shows the spacing of the default points, each with phase 0.
                Assert.Equal(2.5e6f, points[1][0]);
                Assert.Equal(0f, points[1][2]);
                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 100, Fs);
                // Bandwidth 100 has no response data, so the query's status is not OK and
                // ResponseQuery returns null. Quit is still answered OK afterwards.
                Assert.Null(s.ResponseQuery());
                Assert.Equal(ServerReturnCode.OK, s.Command(CorrClientRequest.Quit));
            }
        }

        [Fact]
        public void CreateCorrectionAnswersTheSumOrFilterError()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                float sum;
                float[] output;
                Assert.Equal(ServerReturnCode.OK, s.Correction(0, 0.5f, 63, out sum, out output));
                float[] taps = s.Taps(0, 0.5f, 63);
                // The reported sum should equal the sum of the tap magnitudes to 4 decimals, and
                // lie between 1 and 2.
                Assert.Equal(taps.Sum(t => Math.Abs(t)), sum, 4);
                Assert.InRange(sum, 1.0f, 2.0f);

                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, Fs, OptionalBehavior.Awgn);
                // The test expects the Awgn option to make the correction answer FilterError.
                Assert.Equal(ServerReturnCode.FilterError, s.Correction(0, 0.5f, 63, out sum, out output));

                // No response data for bandwidth 100: FilterError, and the server goes on.
                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 100, Fs);
                Assert.Equal(ServerReturnCode.FilterError, s.Correction(0, 0.5f, 63, out sum, out output));
                // After the errors, returning to bandwidth 0 makes the correction succeed again.
                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, Fs);
                Assert.Equal(ServerReturnCode.OK, s.Correction(0, 0.5f, 63, out sum, out output));
            }
        }

        [Fact]
        public void ApplyCorrectionGivesTheTapsForAnImpulseAndOneOverTheGainAtDc()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                float[] taps = s.Taps(0, 0.5f, 63);
                // The largest tap sits at the centre, index 31 of 63.
                Assert.Equal(31, Array.IndexOf(taps, taps.Max()));

                // A flat gain of 2 makes the DC correction 1/(2·Sinc(0)) = 0.5.
                s.ResponseInfo(CorrChannel.Nominal, CorrAnalogPath.Amplified, 0, 0, 2, 0, 625e6f, 2, 0);
                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Amplified, 0, Fs);
                float sum;
                float[] output;
                Assert.Equal(ServerReturnCode.OK, s.Correction(0, 0.5f, 63, out sum, out output, Enumerable.Repeat(1f, 200).ToArray()));
                // Sample 100 of 200 ones is more than 31 samples from either end, so zero padding
                // at the ends does not reach it. The output is then the taps' sum, the DC gain of
                // 0.5.
                Assert.Equal(0.5, output[100], 4);
            }
        }

        [Fact]
        public void DdsCorrectionInvertsTheDroop()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                s.StateInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, Fs, OptionalBehavior.Dds);
                float[] taps = s.Taps(0, 0.45f, 64);
                // droop = (sin(π·0.45/4) / (8·sin(π·0.45/32)))^4. The test expects the Dds filter
                // to have magnitude 1 at DC and 1/droop at 0.45, rising between 0.25 and 0.4.
                double droop = Math.Pow(Math.Sin(Math.PI * 0.45 / 4) / Math.Sin(Math.PI * 0.45 / 32) / 8, 4);
                Assert.Equal(1.0, Server.Magnitude(taps, 0), 4);
                Assert.Equal(1 / droop, Server.Magnitude(taps, 0.45), 2);
                Assert.True(Server.Magnitude(taps, 0.25) < Server.Magnitude(taps, 0.4));
            }
        }

        [Fact]
        public void CachedFilterStaysUntilUpdateFilters()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                float first, sum;
                float[] output;
                // The new response data does not change the cached filter, so the second sum
                // equals the first.
                s.Correction(0, 0.5f, 63, out first, out output);
                s.ResponseInfo(CorrChannel.Nominal, CorrAnalogPath.Differential, 0, 0, 2, 0, 625e6f, 2, 0);
                s.Correction(0, 0.5f, 63, out sum, out output);
                Assert.Equal(first, sum);
                // After UpdateFilters, the flat gain of 2 is expected to halve every tap, and so
                // halve the sum.
                Assert.Equal(ServerReturnCode.OK, s.Command(CorrClientRequest.UpdateFilters));
                s.Correction(0, 0.5f, 63, out sum, out output);
                Assert.Equal(first / 2, sum, 4);
            }
        }

        [Fact]
        public void QuitAndEndOfInputExitWithZero()
        {
            using (Server s = new Server(160))
            {
                s.Status();
                // Quit is answered OK and the server exits with code 0. Closing standard input
                // below must also give exit code 0 within 10 seconds.
                Assert.Equal(ServerReturnCode.OK, s.Command(CorrClientRequest.Quit));
                Assert.True(s.Proc.WaitForExit(10000));
                Assert.Equal(0, s.Proc.ExitCode);
            }
            using (Server s = new Server(160))
            {
                s.Status();
                s.In.Close();
                Assert.True(s.Proc.WaitForExit(10000));
                Assert.Equal(0, s.Proc.ExitCode);
            }
        }
    }
}
