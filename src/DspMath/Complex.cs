using System;

namespace Agilent.Api.DspMath
{
    /// <summary>
    /// A complex number; filter taps are held as Complex with their imaginary parts near 0.
    /// </summary>
    public struct Complex
    {
        public double Re;
        public double Im;
    }
}
