using System;

namespace SharpAvi
{
    /// <summary>
    /// Represents standard index entry (chunk in 'idx1' list).
    /// </summary>
    internal sealed class StandardIndexEntry
    {
        /// <summary>
        /// Position of the chunk in the file; DataSize is its length in bytes.
        /// </summary>
        public long DataOffset;
        public UInt32 DataSize;
    }
}
