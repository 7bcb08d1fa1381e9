using System;

namespace SharpAvi
{
    /// <summary>
    /// Contains utility methods for dealing with AVI audio.
    /// </summary>
    public static class AviUtils
    {
        /// <summary>
        /// Splits frame rate into <see cref="uint"/> numerator (<paramref name="rate"/>) and denominator (<paramref name="scale"/>) parts,
        /// required by AVI format.
        /// </summary>
        /// <param name="frameRate">Frame rate.</param>
        /// <param name="rate">Numerator part.</param>
        /// <param name="scale">Denominator part.</param>
        public static void SplitFrameRate(decimal frameRate, out uint rate, out uint scale)
        {
            if (Decimal.Round(frameRate) == frameRate)
            {
                rate = (uint)Decimal.Truncate(frameRate);
                scale = 1;
            }
            else if (Decimal.Round(frameRate, 1) == frameRate)
            {
                rate = (uint)Decimal.Truncate(frameRate * 10);
                scale = 10;
            }
            else if (Decimal.Round(frameRate, 2) == frameRate)
            {
                rate = (uint)Decimal.Truncate(frameRate * 100);
                scale = 100;
            }
            else
            {
                // Digits past the third decimal are dropped; 23.976023 becomes 23976/1000, reduced
                // to 2997/125.
                rate = (uint)Decimal.Truncate(frameRate * 1000);
                scale = 1000;
            }

            while ((rate % 2 == 0) && (scale % 2 == 0))
            {
                rate >>= 1;
                scale >>= 1;
            }

            while ((rate % 5 == 0) && (scale % 5 == 0))
            {
                rate /= 5;
                scale /= 5;
            }
        }
    }
}
