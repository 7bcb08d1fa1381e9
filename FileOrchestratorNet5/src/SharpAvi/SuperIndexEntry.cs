namespace SharpAvi
{
    /// <summary>
    /// Represents super index enty (offset of a standard index chunk).
    /// </summary>
    internal sealed class SuperIndexEntry
    {
        /// <summary>
        /// Position of a standard index chunk, with its size and the number of entries it covers.
        /// </summary>
        public long ChunkOffset;
        public int ChunkSize;
        public int Duration;
    }
}
