// Stand-in for the SharpAvi library's FourCC and KnownFourCCs: the four-character codes of the AVI format.
using System;
using System.Text;

namespace SharpAvi
{
    public struct FourCC
    {
        private readonly uint value;

        public FourCC(uint value) { this.value = value; }

        /// <summary>
        /// Up to four ASCII characters, padded with spaces; the first character is the lowest byte.
        /// </summary>
        public FourCC(string value) : this(BitConverter.ToUInt32(Encoding.ASCII.GetBytes(value.PadRight(4)), 0)) { }

        public static explicit operator uint(FourCC fourCC) => fourCC.value;

        public static bool operator ==(FourCC left, FourCC right) => left.value == right.value;

        public static bool operator !=(FourCC left, FourCC right) => left.value != right.value;

        public override bool Equals(object obj) => obj is FourCC other && other.value == value;

        public override int GetHashCode() => (int)value;
    }

    public static class KnownFourCCs
    {
        public static class Codecs
        {
            public static readonly FourCC Uncompressed = new FourCC(0);
            public static readonly FourCC MotionJpeg = new FourCC("MJPG");
        }
    }
}
