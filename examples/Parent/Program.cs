/*
 * Runs the correction server as a child process to correct a list of samples. It reads float
 * samples from standard input until end of input, starts CorrectionServer.exe with piped standard
 * streams, and writes little-endian binary requests in a fixed order: handshake, StateInfo,
 * ApplyCorrection, Quit. The server answers each request with a status byte, checked by IsOK. Any
 * status other than OK prints its name and ends the program with exit code 1.
 */
using Agilent.Api.N6030A.Corrections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Parent
{
    /// <summary>
    /// Plays the correction server's parent: Parent PATH BANDWIDTH SAMPLERATE MINFREQ MAXFREQ LENGTH
    /// reads samples, one a line, from standard input, has the server correct them for that state,
    /// and prints the coefficient sum and the corrected samples, one a line.
    /// </summary>
    class Program
    {
        const int ModelVersion = 160;

        static int Main(string[] args)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<float> samples = new List<float>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines are skipped. Invariant culture makes "0.5" parse the same under
                // every locale, and a malformed line throws.
                if (line.Trim().Length > 0) samples.Add(float.Parse(line, inv));
            }

            // The server executable is expected in the same directory as this program.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CorrectionServer.exe"));
            // Redirecting the standard streams requires UseShellExecute to be false.
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            Process server = Process.Start(psi);
            BinaryWriter bw = new BinaryWriter(server.StandardInput.BaseStream);
            BinaryReader br = new BinaryReader(server.StandardOutput.BaseStream);

            // The handshake is two 4-byte ints, this process's id and then the model version, and
            // the server answers them with one status byte.
            bw.Write(Process.GetCurrentProcess().Id);
            bw.Write(ModelVersion);
            // Without Flush the bytes can stay buffered, and IsOK would then block forever waiting
            // for a reply.
            bw.Flush();
            if (!IsOK(br)) return 1;

            // StateInfo fields in order: request byte, channel byte, path byte (its enum name is
            // given exactly as on the command line), UInt16 bandwidth, Single sample rate, option
            // byte.
            bw.Write((byte)CorrClientRequest.StateInfo);
            bw.Write((byte)CorrChannel.Nominal);
            bw.Write((byte)(CorrAnalogPath)Enum.Parse(typeof(CorrAnalogPath), args[0]));
            bw.Write(UInt16.Parse(args[1], inv));
            bw.Write(Single.Parse(args[2], inv));
            // With OptionalBehavior.None no extra block follows, unlike the Dds option.
            bw.Write((byte)OptionalBehavior.None);
            bw.Flush();
            if (!IsOK(br)) return 1;

            bw.Write((byte)CorrClientRequest.ApplyCorrection);
            bw.Write(Single.Parse(args[3], inv));
            bw.Write(Single.Parse(args[4], inv));
            bw.Write(Byte.Parse(args[5], inv));
            // The circular flag is written as a single byte, followed by a zero byte.
            bw.Write(false);
            bw.Write((byte)0);
            // The server reads exactly this many Singles after the count.
            bw.Write((UInt32)samples.Count);
            foreach (float s in samples) bw.Write(s);
            bw.Flush();
            if (!IsOK(br)) return 1;

            // After OK, the reply is the coefficient sum followed by one Single per input sample,
            // in input order.
            Console.WriteLine(br.ReadSingle().ToString(inv));
            for (int i = 0; i < samples.Count; i++)
            {
                Console.WriteLine(br.ReadSingle().ToString(inv));
            }

            bw.Write((byte)CorrClientRequest.Quit);
            bw.Flush();
            if (!IsOK(br)) return 1;
            // Waiting ensures the server has exited before this program returns 0.
            server.WaitForExit();
            return 0;
        }

        /// <summary>Reads the server's status byte; prints its name when it is not OK.</summary>
        static bool IsOK(BinaryReader br)
        {
            ServerReturnCode status = (ServerReturnCode)br.ReadByte();
            if (status != ServerReturnCode.OK)
            {
                Console.WriteLine(status);
            }
            return status == ServerReturnCode.OK;
        }
    }
}
