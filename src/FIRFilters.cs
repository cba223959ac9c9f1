/*
 * Designs FIR correction filters and caches them in a Hashtable keyed by the requested
 * FilterKeyStruct. GetFilter handles the normal path. It reuses a cached filter, falling back to
 * the nominal channel, only when its design band and length match, and otherwise designs one from
 * the ResponseData table for the key's channel, path and bandwidth. GetDdsFilter handles DDS mode
 * by building a synthetic gain curve with zero phase and designing from it at a normalized sample
 * rate. Both return a boxed FilterDataStruct, or null when nothing can be designed.
 */
using Agilent.Api.DspMath;
using System;
using System.Collections;

namespace Agilent.Api.N6030A.Corrections
{
    public partial class FIRFilters
    {
        /// <summary>
        /// Shared with the server; later designs see updates to its tables, but already cached
        /// filters are kept until this object is replaced.
        /// </summary>
        private ResponseData responses;

        private Hashtable filters;
        public FIRFilters(ResponseData resp)
        {
            responses = resp;
            filters = new Hashtable(12);
        }

        /// <summary>
        /// Samples npts evenly spaced points from fmin to fmax inclusive and sets each gain to
        /// (sin(pi x/4) / sin(pi x/ratio) / (ratio/4)) to the fourth power. Near x = 0 the sine
        /// ratio tends to ratio/4, so 1.0 is assigned directly instead of dividing zero by zero;
        /// with ratio 32, Div is 8 and the limit is 8/8 = 1.
        /// </summary>
        private xyFunction createDdsGain( int ratio, double fmin, double fmax, int npts ) {
            double step = (fmax-fmin)/(npts-1);
            double Div = ratio / 4.0;

            double[] xVals = new Double[npts];
            double[] yVals = new Double[npts];

            double A1 = Math.PI * 0.25;
            double A2 = Math.PI / ratio;
            double Sinc;

            for ( int k=0; k<npts; k++) {
              xVals[k] = fmin + k*step;
              if ( xVals[k] == 0.0 ) {
                yVals[k] = 1.0;
              }
              else {
                Sinc = Math.Sin(xVals[k]*A1)/Math.Sin(xVals[k]*A2)/Div;
                yVals[k] = Math.Pow( Sinc, 4.0 );
              }
            }

            return new xyFunction(xVals,yVals);
        }

        /// <summary>
        /// Phase curve on the same evenly spaced grid as createDdsGain, with every value zero.
        /// </summary>
        private xyFunction createZeroPhase( double fmin, double fmax, int npts ) {
            double step = (fmax-fmin)/(npts-1);
            double[] xVals = new Double[npts];
            double[] yVals = new Double[npts];
            for ( int k=0; k<npts; k++) {
              xVals[k] = fmin + k*step;
              yVals[k] = 0.0;
            }
            return new xyFunction(xVals,yVals);
        }

        /// <summary>
        /// Returns null unless Options is Dds and the analog path correction flag is 0. The key is
        /// normalized before the cache lookup, so all such requests share one entry whatever their
        /// channel, path, bandwidth, sample rate, ratio or carrier.
        /// </summary>
        public object GetDdsFilter( FilterKeyStruct Key, short Length ) {

          object retVal = null;
          if ( Key.Options != OptionalBehavior.Dds ) {
            return retVal;
          }

          FilterKeyStruct newKey = Key;
          if ( Key.DdsKey.ApplyAnalogPathCorrection == 0 ) {
            newKey.Channel = CorrChannel.Nominal;
            newKey.Path = CorrAnalogPath.Differential;
            newKey.Bandwidth = CorrBandwidth.Through;
            newKey.SampleRate = 1.0F;

            newKey.DdsKey.CarrierFrequency = 0.0F;
            newKey.DdsKey.InterpolationRatio = 1;

            retVal = filters[newKey];
            if ( retVal == null ) {


              ResponseDataStruct theResponse;
              theResponse.ExcessWidth = 0.0F;


              // Fixed design: ratio 32 gain and zero phase over 0 to 0.45 with 100 points, at
              // sample rate 1.0 so the band edges are fractions of the sample rate; no sinc
              // correction is applied.
              xyFunction theGainAdjust = createDdsGain(32,0.0,0.45F,100);
              xyFunction theGroupDelay = createZeroPhase(0.0,0.45F,100);

              theResponse.Gain = theGainAdjust;
              theResponse.Phase = theGroupDelay;

              FilterDataStruct Filter;
              Filter.TheFilter = DesignChannelFilter(theResponse, false, 0.0F, 0.45F, newKey.SampleRate, Length);
              Filter.MinDesignFreq = 0.0F;
              Filter.MaxDesignFreq = 0.45F;

              if( filters.Contains( newKey ) ) {
                filters.Remove( newKey );
              }
              filters.Add( newKey, Filter );
              retVal = Filter;
            }
          } else {
            retVal = null;
          }

          return retVal;
        }


        public object GetFilter(FilterKeyStruct Key, float MinDesignFreq, float MaxDesignFreq, short Length)
        {
            
            // Exact key first, then the same key on the nominal channel.
            object retVal = filters[Key];
            if (retVal == null && Key.Channel != CorrChannel.Nominal)
            {
                FilterKeyStruct newKey = Key;
                newKey.Channel = CorrChannel.Nominal;
                retVal = filters[newKey];
            }

            FilterDataStruct Filter;

            if (retVal != null)
            {
                Filter = (FilterDataStruct)retVal;
                // A cached filter is reused only when its band and tap count match exactly; floats
                // are compared with equality, so the same values must be sent again to hit the
                // cache.
                if (Filter.MinDesignFreq != MinDesignFreq || Filter.MaxDesignFreq != MaxDesignFreq || Filter.TheFilter.Length != Length)
                {
                    retVal = null;
                }
            }

            if (retVal == null)
            {
                // The response lookup drops sample rate and options; ResponseData itself falls
                // back to the nominal channel and applies the excess width.
                ResponseKeyStruct theKey;
                theKey.Channel = Key.Channel;
                theKey.Path = Key.Path;
                theKey.Bandwidth = Key.Bandwidth;

                object tmpResponse = responses[theKey];

                ResponseDataStruct theResponse;

                if (tmpResponse != null)
                {
                    theResponse = (ResponseDataStruct)tmpResponse;

                    Filter.TheFilter = DesignChannelFilter(theResponse, true,
                      MinDesignFreq, MaxDesignFreq, Key.SampleRate, Length);
                    Filter.MinDesignFreq = MinDesignFreq;
                    Filter.MaxDesignFreq = MaxDesignFreq;
                    
                    // The new filter is stored under the requested key, not the nominal one, so
                    // the next request for this channel finds it directly. With no response table,
                    // null is returned.
                    if (filters.Contains(Key))
                    {
                        filters.Remove(Key);
                    }
                    filters.Add(Key, Filter);
                    retVal = Filter;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns false if any imaginary part exceeds 1e-6, the peak real value is outside 0.04 to
        /// 25, the mean over peak exceeds 0.1 in magnitude or the RMS over peak exceeds 0.5. For
        /// 100 taps with a single 1.0, the mean is 0.01 and the RMS 0.1, so it passes; an empty
        /// array keeps max at 1e-12 and fails.
        /// </summary>
        private static bool FIRSanityCheck(Complex[] h)
        {
            bool retVal = true;

            // Starting max above zero keeps the later divisions finite when every tap is zero or
            // negative.
            double max = 0.000000000001;
            double sum = 0;
            double rms = 0;
            // Calc the max value
            for (int i = 0; i < h.Length; i++)
            {
                if (Math.Abs(h[i].Im) > 0.000001)
                {
                    retVal = false;
                }
                max = Math.Max(max, h[i].Re);
                sum += h[i].Re;
                rms += Math.Pow(h[i].Re, 2.0);
            }
            
            sum /= h.Length;
            rms = Math.Sqrt(rms / h.Length);

            // Perform some sanity checks
            if (max > 25.0 || max < 0.04)
            {
                retVal = false;
            }

            // Avg should be next to zero, with some slop
            if (Math.Abs(sum / max) > 0.1)
            {
                retVal = false;
            }
            if (rms / max > 0.5)
            {
                retVal = false;
            }
            return retVal;

        }

        /// <summary>
        /// Passes the gain, phase, excess width and band to ImpulseFIR and wraps the resulting
        /// array in a Filter, with half the array length and 1024 as the other constructor
        /// arguments.
        /// </summary>
        private Filter DesignChannelFilter(ResponseDataStruct Response, bool CorrectForSinc, float MinDesignFreq, float MaxDesignFreq, float SampleRate, short Length)
        {
            Complex[] freqDomainNumerator = ImpulseFIR(Response.Gain,Response.Phase,CorrectForSinc,Response.ExcessWidth, MinDesignFreq,MaxDesignFreq,SampleRate, Length);
            Filter theFIR = new Filter(freqDomainNumerator, freqDomainNumerator.Length/2, 1024);
            return theFIR;
        }
    }
}
