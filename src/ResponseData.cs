/*
 * Holds measured gain and phase tables keyed by channel, analog path and bandwidth, plus
 * per-channel excess width overrides. DefaultResponseData loads nine nominal-channel tables from
 * binary files whose folder comes from the registry. ReadResponseData and ReadExcessWidth replace
 * entries from the client's stream. The indexer merges the two maps into the ResponseDataStruct
 * that FIRFilters designs from, and WriteResponseData sends a resampled, sinc-weighted copy back
 * to the client.
 */
using Agilent.Api.DspMath;
using Microsoft.Win32;
using System;
using System.Collections;

using System.IO;

namespace Agilent.Api.N6030A.Corrections
{
    public class ResponseData
    {
        private const string m_defaultCorrPath = @"SOFTWARE\Agilent\N8241A";
        private const string m_defaultCorrValue = "ResponseData";

        private Hashtable responses;
        /// <summary>
        /// Keyed by CorrChannel with boxed float values; an entry overrides the ExcessWidth stored
        /// with any response on that channel.
        /// </summary>
        private Hashtable excessWidths;

        public ResponseData()
        {
            responses = new Hashtable(9);
            excessWidths = new Hashtable(3);
        }

        /// <summary>
        /// Looks up the response for a key, falling back to the Nominal channel. The channel's
        /// excess width, or else Nominal's, overrides the stored value. If no response is found,
        /// null is returned.
        /// </summary>
        internal object this[ResponseKeyStruct key]
        {
            get
            {
                object retVal = responses[key];
                if (retVal == null && key.Channel != CorrChannel.Nominal)
                {
                    ResponseKeyStruct nominalKey = key;
                    nominalKey.Channel = CorrChannel.Nominal;
                    retVal = responses[nominalKey];
                }

                if (retVal == null)
                {
                    return null;
                }
                // Unboxing copies the struct, so setting ExcessWidth changes only the returned
                // value, never the stored table.
                ResponseDataStruct theResp = (ResponseDataStruct)retVal;
                object ew = excessWidths[key.Channel];
                if (ew == null && key.Channel != CorrChannel.Nominal)
                {
                    ew = excessWidths[CorrChannel.Nominal];
                }
                if (ew != null)
                {
                    theResp.ExcessWidth = (float)ew;
                }
                return theResp;
            }
        }

		public void DefaultResponseData(string fileNamePrefix) {


            RegistryKey instKey = Registry.LocalMachine.OpenSubKey(m_defaultCorrPath);
            // InstallDir and the ResponseData value are joined directly, so any path separator
            // must be part of those registry strings.
            string fileLoc = (string)(instKey.GetValue("InstallDir")) + (string)(instKey.GetValue(m_defaultCorrValue));
            instKey.Close(); instKey = null;

            double excessWidth = 66.0e-12f;

            CorrAnalogPath[] paths = new CorrAnalogPath[] {
              CorrAnalogPath.Differential, CorrAnalogPath.SingleEnded, CorrAnalogPath.Amplified
            };

            CorrBandwidth[] bandwidths = new CorrBandwidth[] {
              CorrBandwidth.Through,
              CorrBandwidth.Bw250MHz,
              CorrBandwidth.Bw500MHz
            };

            foreach (CorrAnalogPath p in paths)
            {
                int path = (int)p;
                foreach (CorrBandwidth bw in bandwidths)
                {
                    // Bandwidth over 100 and the path value form the name; e.g. prefix A, Bw250MHz
                    // and SingleEnded give A22.bin, and Through with Differential gives A01.bin.
                    int frequency = (int)bw / 100;
                    string fileName = fileLoc + fileNamePrefix + frequency + path + ".bin";

                    double[] freq, amp, phase;
                    // A missing file throws out of this method, so startup fails before the OK
                    // handshake byte is sent.
                    ReadBinaryFile(fileName, out excessWidth, out freq, out amp, out phase);

                    ResponseKeyStruct Key;
                    Key.Channel = CorrChannel.Nominal;
                    Key.Bandwidth = bw;
                    Key.Path = p;
                    ResponseDataStruct Data;
                    Data.ExcessWidth = (float)excessWidth;
                    Data.Gain = new xyFunction(freq, amp);
                    Data.Phase = new xyFunction(freq, phase);
                    if (responses.ContainsKey(Key))
                    {
                        responses.Remove(Key);
                    }
                    responses.Add(Key, Data);
                    // Only the first file's excess width becomes the nominal default, and the
                    // indexer applies it over the value stored with each later table.
                    if (!excessWidths.Contains(CorrChannel.Nominal))
                    {
                        excessWidths.Add(CorrChannel.Nominal, (float)excessWidth);
                    }

                }
            }
        }

        void ReadBinaryFile(string fileName, out double excessWidth, out double[] freq, out double[] amp, out double[] phase)
        {
            freq = null; amp = null; phase = null; excessWidth = 66e-12;
            
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            if (fs == null)
            {
                return;
            }

            BinaryReader br = new BinaryReader(fs);
            try
            {
                // File layout: three floats (point count, excess width, point count again) that
                // must agree, then one float triple of frequency, amplitude and phase per point.
                int length = (int)br.ReadSingle();
                excessWidth = br.ReadSingle();
                int length2 = (int)br.ReadSingle();
                if (length != length2)
                {
                    throw new ApplicationException("Invalid response data file format");
                }

                freq = new double[length];
                amp = new double[length];
                phase = new double[length];

                for (int i = 0; i < length; i++)
                {
                    freq[i] = br.ReadSingle();
                    amp[i] = br.ReadSingle();
                    phase[i] = br.ReadSingle();
                }
            }
            finally
            {
                // Closing the reader also closes the file stream.
                br.Close();
            }
        }

        public void WriteResponseData(BinaryWriter bw, FilterKeyStruct key)
        {
            ResponseKeyStruct rkey;
            rkey.Bandwidth = key.Bandwidth;
            rkey.Channel = key.Channel;
            rkey.Path = key.Path;

            object retVal;
            ResponseDataStruct Response;
            try
            {
                retVal = this[rkey];
                // A missing response is null, whose cast throws and is answered NotFound.
                Response = (ResponseDataStruct)retVal;
            }
            catch (Exception)
            {
                bw.Write((byte)ServerReturnCode.NotFound);
                return;
            }

            bw.Write((byte)ServerReturnCode.OK);
            // Reply after OK: an Int16 point count of 251, then 251 float triples of frequency,
            // gain and phase.
            short vectorLength = 251;
            bw.Write(vectorLength);

            xyFunction Gain = Response.Gain;
            double xmin = Gain.Xmin;
            double xmax = Gain.Xmax;
            double dx = (xmax - xmin) / (vectorLength-1);
            // Gain is weighted by sin(pi f t)/(pi f t), where t is one sample period plus the
            // excess width; at 1.25e9 with 66e-12, t is 0.866e-9 and at 500e6 the factor is about
            // 0.719.
            double trt = (1.0 / key.SampleRate) + Response.ExcessWidth;
            double arg_t = Math.PI * trt;

            for (int i = 0; i < vectorLength; i++)
            {
              double freq = xmin + i*dx;
              double arg = freq * arg_t;
              double sc = (arg==0.0)? 1.0 : Math.Sin(arg)/arg;
              double gain = Gain.fofx(freq) * sc;

              bw.Write((float)freq);
              bw.Write((float)gain);
              bw.Write((float)Response.Phase.fofx(freq));
            }

        }

        /// <summary>
        /// Request layout: a channel byte then a float width, replacing any earlier width for that
        /// channel.
        /// </summary>
        public void ReadExcessWidth( BinaryReader br ) {
          byte theChannel = br.ReadByte();
          float theExcess = br.ReadSingle();
          CorrChannel corrChannel = (CorrChannel) theChannel;

          if ( excessWidths.Contains(corrChannel) ) {
            excessWidths.Remove( corrChannel );
          }
          excessWidths.Add( corrChannel, theExcess );
        }

        public void ReadResponseData(BinaryReader br)
        {
            ResponseKeyStruct Key;
            ResponseDataStruct Response;

            byte chan = br.ReadByte();
            byte path = br.ReadByte();
            UInt16 bw = br.ReadUInt16();

            Key.Channel = (CorrChannel)chan;
            Key.Path = (CorrAnalogPath)path;
            Key.Bandwidth = (CorrBandwidth)bw;

            // -1 marks an uploaded table with no width of its own; the indexer replaces it with
            // the channel's width or the nominal one, which DefaultResponseData always adds.
            Response.ExcessWidth = -1;

            // Layout after the key: a UInt16 point count, then one float triple of x, gain and
            // phase per point; a count of 0 stores empty curves.
            UInt16 vectorLen = br.ReadUInt16();
            float[] xVector = new Single[vectorLen];
            float[] gainVector = new Single[vectorLen];
            float[] phaseVector = new Single[vectorLen];

            for (int i = 0; i < vectorLen; i++)
            {
                xVector[i] = br.ReadSingle();
                gainVector[i] = br.ReadSingle();
                phaseVector[i] = br.ReadSingle();
            }
            Response.Gain = new xyFunction(xVector, gainVector);
            Response.Phase = new xyFunction(xVector, phaseVector);

            if (responses.ContainsKey(Key))
            {
                responses.Remove(Key);
            }
            responses.Add(Key, Response);

        }
    }
}
