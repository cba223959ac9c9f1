/*
 * Defines the wire codes and keys shared by the correction server: command and status bytes, the
 * channel, path and bandwidth enums used both on the wire and in default file names, and the
 * structs used as Hashtable keys and cached values.
 */
using Agilent.Api.DspMath;
using System;
using System.IO;

namespace Agilent.Api.N6030A.Corrections
{
	/// <summary>
	/// Nominal holds the default tables and is the fallback when a channel has no response, width
	/// or cached filter of its own.
	/// </summary>
	public enum CorrChannel 
	{
		Nominal =     0,
		One     =     1,
		Two     =     2
	}

	/// <summary>
	/// Status byte that starts each reply on standard output.
	/// </summary>
	public enum ServerReturnCode
	{
		OK                    =   0,
		NotFound              =   1,
		FilterError           =   2
	}

	/// <summary>
	/// Values are the command byte read from standard input; 255 ends the server loop.
	/// </summary>
	public enum CorrClientRequest
	{
		NOP                   =   0,
		ResponseInfo          =   1,
		StateInfo             =   2,
		ApplyCorrection       =   3,
		CreateCorrection      =   4,
        ResponseQuery         =   5,
        ExcessWidth           =   6,
        UpdateFilters         =   7,
        Quit                  = 255
	}

	/// <summary>
	/// These values become the last digit of default response file names.
	/// </summary>
	public enum CorrAnalogPath
	{
		Differential          =  1,
		SingleEnded           =  2,
		Amplified             =  3
	}

	/// <summary>
	/// The value over 100 (0, 2 or 5) becomes the first digit of default response file names.
	/// </summary>
	public enum CorrBandwidth
	{
		Through    =  0,
		Bw250MHz   =250,
		Bw500MHz   =500
	}

	/// <summary>
	/// Part of the filter cache key, so its field values affect cache hits.
	/// </summary>
	public struct DdsKeyStruct {
        public int InterpolationRatio;        
          public byte ApplyAnalogPathCorrection;
          public float CarrierFrequency;

          public override string ToString() {
            return "DDS Ratio " + InterpolationRatio;
          }
    }

    /// <summary>
    /// Only None and Dds select a filter design; any other value gets FilterError.
    /// </summary>
    public enum OptionalBehavior {
      None = 0x0,
      Dds = 0x1,
      Awgn = 0x2
    }

    /// <summary>
    /// Used as a Hashtable key; default struct equality compares every field, so requests differing
    /// only in sample rate get separate cache entries.
    /// </summary>
    public struct FilterKeyStruct
    {
        public CorrChannel Channel;
        public CorrAnalogPath Path;
        public CorrBandwidth Bandwidth;
        public float SampleRate;

        public OptionalBehavior Options;
        public DdsKeyStruct DdsKey;

        public override String ToString() {
          String ret = "Ch " + Channel + ", Path " + Path + ", BW " + Bandwidth + ", fs " + SampleRate;
          String tret = "";
          if ( Options == OptionalBehavior.Dds ) {
            tret = ", " + DdsKey.ToString();
          }
          return ret + tret;
        }
    }

    public struct ResponseKeyStruct
    {
        public CorrChannel Channel;
        public CorrAnalogPath Path;
        public CorrBandwidth Bandwidth;
    }

    /// <summary>
    /// Stored boxed in ResponseData; Gain and Phase share the same x grid.
    /// </summary>
    public struct ResponseDataStruct
    {
        public float ExcessWidth;
        public xyFunction Gain;
        public xyFunction Phase;
    }

    /// <summary>
    /// Cached value in FIRFilters; the design band is kept to check whether a cached filter can be
    /// reused.
    /// </summary>
    public struct FilterDataStruct
    {
        public float MinDesignFreq;
        public float MaxDesignFreq;
        public Filter TheFilter;
    }

    /// <summary>
    /// Read field by field from the stream; FilterLength is a byte, so at most 255 taps can be
    /// requested.
    /// </summary>
    public struct WaveformHeader
    {
        public float MinFreq;
        public float MaxFreq;
        public byte FilterLength;
        public bool Circular;
        public byte DataType;
        public UInt32 Count;
        public override string ToString()
        {
            return MinFreq + " < f < " + MaxFreq + ", N=" + FilterLength + ", Count " + Count;
        }
    }
}
