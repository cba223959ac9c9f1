using Agilent.Api.DspMath;
using System;

namespace Agilent.Api.N6030A.Corrections
{
    public partial class FIRFilters
    {
        /// <summary>
        /// Taps of the filter that inverts the response: exp(-i*phase(f)) / (gain(f) * s(f)), s being
        /// sin(pi*f*T)/(pi*f*T) with T = 1/SampleRate + ExcessWidth when CorrectForSinc, else 1.
        /// It is sampled at the Length DFT bins, a frequency outside the design band taking the value
        /// at the nearer edge, mirrored as complex conjugates so that the taps are real, delayed by
        /// Length/2 samples and transformed back. A design that FIRSanityCheck rejects is replaced
        /// by a pass-through.
        /// </summary>
        private static Complex[] ImpulseFIR(xyFunction Gain, xyFunction Phase, bool CorrectForSinc, float ExcessWidth,
            float MinDesignFreq, float MaxDesignFreq, float SampleRate, short Length)
        {
            int N = Length;
            int delay = N / 2;
            double T = 1.0 / SampleRate + ExcessWidth;
            Complex[] bins = new Complex[N];

            for (int k = 0; k <= N / 2; k++)
            {
                double f = Math.Min(Math.Max((double)k * SampleRate / N, MinDesignFreq), MaxDesignFreq);
                double arg = Math.PI * f * T;
                double s = (CorrectForSinc && arg != 0.0) ? Math.Sin(arg) / arg : 1.0;
                double mag = 1.0 / (Gain.fofx(f) * s);
                double angle = -Phase.fofx(f) - 2.0 * Math.PI * k * delay / N;

                bins[k].Re = mag * Math.Cos(angle);
                bins[k].Im = mag * Math.Sin(angle);
                if (k == 0 || 2 * k == N)
                {
                    bins[k].Im = 0.0;
                }
                else
                {
                    bins[N - k].Re = bins[k].Re;
                    bins[N - k].Im = -bins[k].Im;
                }
            }

            Complex[] taps = new Complex[N];
            for (int n = 0; n < N; n++)
            {
                for (int k = 0; k < N; k++)
                {
                    double w = 2.0 * Math.PI * k * n / N;
                    taps[n].Re += (bins[k].Re * Math.Cos(w) - bins[k].Im * Math.Sin(w)) / N;
                    taps[n].Im += (bins[k].Re * Math.Sin(w) + bins[k].Im * Math.Cos(w)) / N;
                }
            }

            if (!FIRSanityCheck(taps))
            {
                taps = new Complex[N];
                taps[delay].Re = 1.0;
            }
            return taps;
        }
    }
}
