/*
 * Runs a correction server as a child process that talks to its parent over binary standard input
 * and output. At startup it reads the parent's process ID and starts a watcher thread that kills
 * this process once the parent exits. It then reads a model version, which picks the default
 * response files to load. A loop reads one command byte at a time and answers with
 * ServerReturnCode status bytes, sending response tables to ResponseData and filter requests to
 * the cached FIRFilters. The instrument state set by StateInfo persists between commands and keys
 * every later filter or response request.
 */
using Agilent.Api.DspMath;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Agilent.Api.N6030A.Corrections {
    class CorrectionServer {
        private Thread m_thread = null;
        /// <summary>
        /// Parent process polled by Voyeur; it is set in RunServer before the watcher thread
        /// starts, which Voyeur relies on.
        /// </summary>
        private Process m_parent = null;

        [MTAThread]
        static void Main(string[] args) {
            CorrectionServer me = new CorrectionServer();
            me.RunServer();
        }

        /// <summary>
        /// Calls to this method are compiled only when the DEBUG symbol is defined; each call
        /// appends one line to serverlog.txt in the working directory, opening and closing the file
        /// every time.
        /// </summary>
        [Conditional("DEBUG")]
        void logEntry(string msg) {
            StreamWriter sw = new StreamWriter(".\\serverlog.txt",true);
            sw.WriteLine(msg);
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Also DEBUG-only; writes a header with the tap count, then only the real part of each
        /// coefficient, one per line.
        /// </summary>
        [Conditional("DEBUG")]
        void logFilter(Complex[] impulseResponse) {
            StreamWriter sw = new StreamWriter(".\\serverlog.txt", true);
            sw.WriteLine("Filter Designed, Length " + impulseResponse.Length);
            for (int i = 0; i < impulseResponse.Length; i++) {
                sw.WriteLine(impulseResponse[i].Re);
            }
            sw.WriteLine("End Impulse Response\n");
            sw.Flush(); sw.Close();
        }

        /// <summary>
        /// Polls the parent once per second; when HasExited is true or the query throws, the loop
        /// ends and the server kills its own process, so it does not outlive the client that feeds
        /// it.
        /// </summary>
        void Voyeur()
        {
            bool bRun = true;
            while (bRun)
            {
                Thread.Sleep(1000);
                try {
                    bRun = !m_parent.HasExited;
                } catch { bRun = false; }
            }

            Process me = Process.GetCurrentProcess();
            me.Kill();
        }
        
        private void RunServer() {
            m_thread = Thread.CurrentThread;

            //first value read from standard input is server's parent process ID
            //there should be a second value, the version of the model, by which
            //we select the response data.

            CorrClientRequest cmd = CorrClientRequest.NOP;
            
            // Command bytes and bulk sample data are read from the raw stream while typed fields
            // go through br over the same stream, so every field of a request must be consumed in
            // order for the next command byte to line up.
            Stream inputStream = Console.OpenStandardInput();
            Stream outputStream = Console.OpenStandardOutput();

            BinaryReader br = new BinaryReader(inputStream);
            BinaryWriter bw = new BinaryWriter(outputStream);

            ResponseData responses = new ResponseData();
            FIRFilters filters = new FIRFilters(responses);
            FilterKeyStruct theRequest;

            // Defaults used until the first StateInfo command; the interpolation ratio of 1 keeps
            // the frequency scaling in filter requests a plain multiply by the sample rate.
            theRequest.Channel = CorrChannel.Nominal;
            theRequest.Path = CorrAnalogPath.Differential;
            theRequest.Bandwidth = CorrBandwidth.Through;
            theRequest.SampleRate = 1.25E+9f;
            theRequest.Options = OptionalBehavior.None;
            theRequest.DdsKey.InterpolationRatio = 1;
            theRequest.DdsKey.ApplyAnalogPathCorrection = 0;
            theRequest.DdsKey.CarrierFrequency = 0.0f;

            // Handshake: an Int32 parent process ID, then an Int32 model version; GetProcessById
            // throws if that process is not running, ending the server before any reply.
            int parentPID = br.ReadInt32();
            m_parent = Process.GetProcessById(parentPID);

            Thread watch = new Thread(new ThreadStart(Voyeur));
            watch.Start();

            int version = br.ReadInt32();
            // Versions of 160 and up select files prefixed with A, so version 160 loads names such
            // as A01.bin, while lower versions use names such as 01.bin.
            string dataVersion = (version >= 160) ? "A" : "";

            responses.DefaultResponseData(dataVersion);

            // A single OK byte tells the client the defaults are loaded and commands may start.
            outputStream.WriteByte((byte)ServerReturnCode.OK);

            int byteread = 0; //number of byte being read

            do {
                byteread = inputStream.ReadByte();
                // ReadByte returns -1 at end of stream, which ends the loop as Quit does, but with
                // no OK reply.
                if (byteread < 0) { // nothing read and end of stream reached
                    break;
                }
                cmd = (CorrClientRequest)byteread;

                WaveformHeader DataHeader;
                float minFilterFreq, maxFilterFreq;

                object tmpObject;
                FilterDataStruct filter = new FilterDataStruct();

                switch (cmd)
                {
                    case CorrClientRequest.ResponseInfo:
                        // Replaces one response table; filters already cached from the old table
                        // stay in use until UpdateFilters.
                        responses.ReadResponseData(br);
                        outputStream.WriteByte((byte)ServerReturnCode.OK);
                        outputStream.Flush();
                        break;
                    case CorrClientRequest.UpdateFilters:
                        // Replacing the FIRFilters object discards every cached filter, so later
                        // requests are designed from the current response tables.
                        filters = new FIRFilters(responses);
                        outputStream.WriteByte((byte)ServerReturnCode.OK);
                        outputStream.Flush();
                        break;
                    case CorrClientRequest.ExcessWidth:
                        responses.ReadExcessWidth(br);
                        outputStream.WriteByte((byte)ServerReturnCode.OK);
                        outputStream.Flush();
                        break;
                    case CorrClientRequest.StateInfo:
                        // State arrives as byte channel, byte path, UInt16 bandwidth, float sample
                        // rate and byte options.
                        theRequest.Channel = (CorrChannel) br.ReadByte();
                        theRequest.Path = (CorrAnalogPath) br.ReadByte();
                        theRequest.Bandwidth = (CorrBandwidth) br.ReadUInt16();
                        theRequest.SampleRate = br.ReadSingle();
                        theRequest.Options = (OptionalBehavior) br.ReadByte();
                        if (theRequest.Options == OptionalBehavior.Dds) {
                          // In DDS mode three more fields follow the options byte; they must be
                          // read so the next command byte is taken from the right place.
                          theRequest.DdsKey.InterpolationRatio = br.ReadInt32();
                          theRequest.DdsKey.ApplyAnalogPathCorrection = br.ReadByte();
                          theRequest.DdsKey.CarrierFrequency = br.ReadSingle();
                          theRequest.DdsKey.InterpolationRatio = 1;
                          theRequest.DdsKey.ApplyAnalogPathCorrection = 0;
                          theRequest.DdsKey.CarrierFrequency = 0.0f;
                        }
                        else {
                          theRequest.DdsKey.InterpolationRatio = 1;
                          theRequest.DdsKey.ApplyAnalogPathCorrection = 0;
                          theRequest.DdsKey.CarrierFrequency = 0.0f;
                        }

                        outputStream.WriteByte((byte)ServerReturnCode.OK);
                        outputStream.Flush();
                        break;
                    case CorrClientRequest.ResponseQuery:
                        // WriteResponseData writes its own status byte, NotFound or OK followed by
                        // the table, so no status is sent here.
                        responses.WriteResponseData(bw, theRequest);
                        break;
                    case CorrClientRequest.ApplyCorrection:
                    case CorrClientRequest.CreateCorrection:
                        {

                            // Header layout: float MinFreq, float MaxFreq, byte filter length,
                            // bool, byte, UInt32 sample count; all of it is read before any reply.
                            DataHeader.MinFreq = br.ReadSingle();
                            DataHeader.MaxFreq = br.ReadSingle();
                            DataHeader.FilterLength = br.ReadByte();
                            DataHeader.Circular = br.ReadBoolean();
                            DataHeader.DataType = br.ReadByte();
                            DataHeader.Count = br.ReadUInt32();

                            // MinFreq and MaxFreq are fractions of the sample rate over the
                            // interpolation ratio; e.g. 1.25e9 × 0.4 / 1 gives a 500e6 design
                            // edge.
                            minFilterFreq = theRequest.SampleRate * DataHeader.MinFreq / theRequest.DdsKey.InterpolationRatio;
                            maxFilterFreq = theRequest.SampleRate * DataHeader.MaxFreq / theRequest.DdsKey.InterpolationRatio;

                            tmpObject = null;
                            
                            // Options values other than None and Dds, such as Awgn, leave
                            // tmpObject null and are answered FilterError.
                            switch (theRequest.Options) {
                              case OptionalBehavior.Dds:
                                tmpObject = filters.GetDdsFilter(theRequest, DataHeader.FilterLength);
                                break;
                              case OptionalBehavior.None:
                                tmpObject = filters.GetFilter(theRequest, minFilterFreq, maxFilterFreq, DataHeader.FilterLength);
                                break;
                            }
                            
                            filter.TheFilter = null;

                            if (tmpObject != null)
                            {
                                filter = (FilterDataStruct)tmpObject;
                                outputStream.WriteByte((byte)ServerReturnCode.OK);
                                outputStream.Flush();
                            }
                            else
                            {
                                outputStream.WriteByte((byte)ServerReturnCode.FilterError);
                                outputStream.Flush();
                                // Leaving the switch here skips the gain value and any filtering,
                                // so the reply is the status byte alone.
                                break;
                            }

                            // Sum of absolute real coefficients, the largest gain the filter can
                            // apply to any input; e.g. taps 0.5, -1.2 and 0.3 give 2.0. The client
                            // receives it as a float right after the OK byte.
                            float MaxAbsCoeffVal = 0.0f;
                            Complex[] filterCoefs = filter.TheFilter.hReal;
                            for (int k = 0; k < filterCoefs.Length; k++)
                            {
                                MaxAbsCoeffVal += (float)Math.Abs(filterCoefs[k].Re);
                            }

                            bw.Write(MaxAbsCoeffVal);
                            bw.Flush();

                            // CreateCorrection stops after the gain value; ApplyCorrection then
                            // passes Count samples from input through the filter straight to
                            // output.
                            if (cmd == CorrClientRequest.ApplyCorrection)
                            {
                                filter.TheFilter.FilterStream(inputStream, outputStream, DataHeader.Count, false);
                                outputStream.Flush();
                            }
                            break;
                        }
                    case CorrClientRequest.Quit:
                        outputStream.WriteByte((byte)ServerReturnCode.OK);
                        outputStream.Flush();
                        break;
                }
            } while (cmd != CorrClientRequest.Quit);

            // Reached after Quit or end of input; the watcher thread is stopped and given up to
            // two seconds to finish before Main returns.
            watch.Abort();
            watch.Join(2000);
        }
    }
}
