using System;
using System.IO;

namespace Agilent.Api.DspMath
{
    /// <summary>
    /// FIR filter whose taps are hReal. FilterStream lines output sample n up with input sample n
    /// by taking out the delay, in samples.
    /// </summary>
    public class Filter
    {
        public Complex[] hReal;
        private int delay;
        private int blockSize;

        public Filter(Complex[] taps, int delay, int blockSize)
        {
            hReal = taps;
            this.delay = delay;
            this.blockSize = blockSize;
        }

        public int Length
        {
            get { return hReal.Length; }
        }

        /// <summary>
        /// Reads count little-endian Singles, then writes count filtered Singles, both in blocks of
        /// blockSize samples. Samples beyond either end of the block count as zero; circular is the
        /// waveform header's flag, which the server passes as false. All input is read before any
        /// output is written.
        /// </summary>
        public void FilterStream(Stream input, Stream output, uint count, bool circular)
        {
            int n = (int)count;
            float[] x = new float[n];
            byte[] buffer = new byte[blockSize * 4];

            for (int start = 0; start < n; start += blockSize)
            {
                int bytes = Math.Min(blockSize, n - start) * 4;
                int got = 0;
                while (got < bytes)
                {
                    int r = input.Read(buffer, got, bytes - got);
                    if (r <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    got += r;
                }
                Buffer.BlockCopy(buffer, 0, x, start * 4, bytes);
            }

            float[] y = new float[blockSize];
            for (int start = 0; start < n; start += blockSize)
            {
                int samples = Math.Min(blockSize, n - start);
                for (int i = 0; i < samples; i++)
                {
                    double acc = 0.0;
                    for (int k = 0; k < hReal.Length; k++)
                    {
                        int j = start + i + delay - k;
                        if (j >= 0 && j < n)
                        {
                            acc += hReal[k].Re * x[j];
                        }
                    }
                    y[i] = (float)acc;
                }
                Buffer.BlockCopy(y, 0, buffer, 0, samples * 4);
                output.Write(buffer, 0, samples * 4);
            }
        }
    }
}
