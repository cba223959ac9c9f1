/*
 * Starts the built server from the test output directory with piped standard streams and writes
 * the handshake in the constructor. The handshake's status byte is left unread, so each test calls
 * Status first. Every request method writes a command byte and its fields little-endian, flushes,
 * and returns the one status byte the server sends back. Dispose kills the process if it is still
 * running.
 */
using Agilent.Api.N6030A.Corrections;
using System;
using System.Diagnostics;
using System.IO;

namespace CorrectionServer.Tests
{
    /// <summary>
    /// The built server, started as its parent starts it: the parent's process id and the model
    /// version on standard input, then one command byte per request.
    /// </summary>
    class Server : IDisposable
    {
        public Process Proc;
        public BinaryWriter In;
        public BinaryReader Out;

        /// <summary>
        /// A parentPid of 0 uses the test process's own id. Passing another id ties the server's
        /// lifetime to that process.
        /// </summary>
        public Server(int version, int parentPid = 0)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CorrectionServer.exe"));
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            Proc = Process.Start(psi);
            In = new BinaryWriter(Proc.StandardInput.BaseStream);
            Out = new BinaryReader(Proc.StandardOutput.BaseStream);
            In.Write(parentPid != 0 ? parentPid : Process.GetCurrentProcess().Id);
            In.Write(version);
            In.Flush();
        }

        /// <summary>
        /// Blocks until the server writes its next status byte.
        /// </summary>
        public ServerReturnCode Status()
        {
            return (ServerReturnCode)Out.ReadByte();
        }

        /// <summary>
        /// Used only for requests that carry no fields.
        /// </summary>
        public ServerReturnCode Command(CorrClientRequest cmd)
        {
            In.Write((byte)cmd);
            In.Flush();
            return Status();
        }

        public ServerReturnCode StateInfo(CorrChannel ch, CorrAnalogPath path, ushort bw, float fs, OptionalBehavior opt = OptionalBehavior.None)
        {
            In.Write((byte)CorrClientRequest.StateInfo);
            In.Write((byte)ch); In.Write((byte)path); In.Write(bw); In.Write(fs); In.Write((byte)opt);
            // The Dds option carries an extra block, here the fixed values 4, 1 and 1e8f. It must
            // be written or omitted to match the option byte, or every later read is misaligned.
            if (opt == OptionalBehavior.Dds)
            {
                In.Write(4); In.Write((byte)1); In.Write(1e8f);
            }
            In.Flush();
            return Status();
        }

        /// <summary>points: (frequency, gain, phase) triples.</summary>
        public ServerReturnCode ResponseInfo(CorrChannel ch, CorrAnalogPath path, ushort bw, params float[] points)
        {
            In.Write((byte)CorrClientRequest.ResponseInfo);
            In.Write((byte)ch); In.Write((byte)path); In.Write(bw);
            // Points come in triples, so the count sent is points.Length / 3. For example, six
            // floats send a count of 2.
            In.Write((ushort)(points.Length / 3));
            foreach (float v in points) In.Write(v);
            In.Flush();
            return Status();
        }

        public ServerReturnCode ExcessWidth(CorrChannel ch, float width)
        {
            In.Write((byte)CorrClientRequest.ExcessWidth);
            In.Write((byte)ch); In.Write(width);
            In.Flush();
            return Status();
        }

        /// <summary>Returns the (frequency, gain, phase) points, or null when the answer is not OK.</summary>
        public float[][] ResponseQuery()
        {
            if (Command(CorrClientRequest.ResponseQuery) != ServerReturnCode.OK) return null;
            // The reply gives a count, then three Singles per point: frequency, gain and phase.
            float[][] points = new float[Out.ReadInt16()][];
            for (int i = 0; i < points.Length; i++)
                points[i] = new float[] { Out.ReadSingle(), Out.ReadSingle(), Out.ReadSingle() };
            return points;
        }

        /// <summary>
        /// CreateCorrection, or ApplyCorrection when samples are given; returns the status, the
        /// coefficient sum and the corrected samples.
        /// </summary>
        public ServerReturnCode Correction(float minFreq, float maxFreq, byte length, out float sum, out float[] output, float[] samples = null)
        {
            // With samples null, this sends CreateCorrection with a count of 0 and no samples, and
            // the reply then carries only the sum.
            In.Write((byte)(samples == null ? CorrClientRequest.CreateCorrection : CorrClientRequest.ApplyCorrection));
            In.Write(minFreq); In.Write(maxFreq); In.Write(length);
            In.Write(false); In.Write((byte)0);
            In.Write((uint)(samples == null ? 0 : samples.Length));
            if (samples != null) foreach (float v in samples) In.Write(v);
            In.Flush();
            // The out parameters are assigned before the status is read, so they are set even when
            // the call returns early on a status other than OK.
            sum = 0; output = null;
            ServerReturnCode status = Status();
            if (status != ServerReturnCode.OK) return status;
            sum = Out.ReadSingle();
            if (samples != null)
            {
                output = new float[samples.Length];
                for (int i = 0; i < output.Length; i++) output[i] = Out.ReadSingle();
            }
            return status;
        }

        /// <summary>Taps of the current filter: the output for an impulse at the centre of 2*length+1 samples.</summary>
        public float[] Taps(float minFreq, float maxFreq, byte length)
        {
            // Tap k appears at output index length − length/2 + k, given a removed delay of
            // length/2. For length 63, the impulse is at index 63 of 127 samples, and the taps
            // occupy output indices 32 to 94.
            float[] impulse = new float[2 * length + 1];
            impulse[length] = 1.0f;
            float sum;
            float[] output;
            // Asserting here makes any status other than OK fail the calling test.
            Xunit.Assert.Equal(ServerReturnCode.OK, Correction(minFreq, maxFreq, length, out sum, out output, impulse));
            float[] taps = new float[length];
            Array.Copy(output, length - length / 2, taps, 0, length);
            return taps;
        }

        /// <summary>|H(f)| of taps at f in units of the sample rate.</summary>
        public static double Magnitude(float[] taps, double f)
        {
            // Computes H(f) = Σ h[n]·e^(−i2πfn). At f = 0 this is the plain sum of the taps. A
            // delay changes only the phase, not the magnitude.
            double re = 0, im = 0;
            for (int n = 0; n < taps.Length; n++)
            {
                re += taps[n] * Math.Cos(2 * Math.PI * f * n);
                im -= taps[n] * Math.Sin(2 * Math.PI * f * n);
            }
            return Math.Sqrt(re * re + im * im);
        }

        /// <summary>
        /// Uses the same sin(πfT)/(πfT) form as ImpulseFIR, with the value 1 at zero.
        /// </summary>
        public static double Sinc(double f, double T)
        {
            double arg = Math.PI * f * T;
            return arg == 0 ? 1.0 : Math.Sin(arg) / arg;
        }

        public void Dispose()
        {
            // A server that has already exited, for example after Quit, is not killed again.
            if (!Proc.HasExited) Proc.Kill();
            Proc.Dispose();
        }
    }
}
