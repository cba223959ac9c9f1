using System;

namespace Agilent.Api.DspMath
{
    /// <summary>
    /// A function given by points (x, y) in rising x. fofx interpolates y linearly between the
    /// points and holds the end values beyond them; with no points, Xmin, Xmax and fofx give 0.
    /// </summary>
    public class xyFunction
    {
        private double[] xVals;
        private double[] yVals;

        public xyFunction(double[] x, double[] y)
        {
            xVals = x;
            yVals = y;
        }

        public xyFunction(float[] x, float[] y)
        {
            xVals = new double[x.Length];
            yVals = new double[y.Length];
            Array.Copy(x, xVals, x.Length);
            Array.Copy(y, yVals, y.Length);
        }

        public double Xmin
        {
            get { return (xVals.Length == 0) ? 0.0 : xVals[0]; }
        }

        public double Xmax
        {
            get { return (xVals.Length == 0) ? 0.0 : xVals[xVals.Length - 1]; }
        }

        public double fofx(double x)
        {
            int n = xVals.Length;
            if (n == 0)
            {
                return 0.0;
            }
            if (x <= xVals[0])
            {
                return yVals[0];
            }
            if (x >= xVals[n - 1])
            {
                return yVals[n - 1];
            }

            // An exact hit returns its y; otherwise ~hi is the first point above x.
            int hi = Array.BinarySearch(xVals, x);
            if (hi >= 0)
            {
                return yVals[hi];
            }
            hi = ~hi;
            int lo = hi - 1;
            double t = (x - xVals[lo]) / (xVals[hi] - xVals[lo]);
            return yVals[lo] + t * (yVals[hi] - yVals[lo]);
        }
    }
}
