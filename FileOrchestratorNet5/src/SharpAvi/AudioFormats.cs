namespace SharpAvi
{
    /// <summary>
    /// Contains constants of of audio formats supported by AVI.
    /// Based on standart waveformat guide: http://wiki.multimedia.cx/index.php?title=Windows_Media_Audio, http://www-mmsp.ece.mcgill.ca/Documents/AudioFormats/WAVE/Docs/eurosdv.txt
    /// </summary>
    public static class AudioFormats
    {
        /// <summary>
        /// Unknown pcm audio format
        /// </summary>
        public static readonly short Unknown = 0;
        /// <summary>
        /// PCM audio format = 1
        /// </summary>
        public static readonly short Pcm = 1;
        /// <summary>
        ///  MP3 = 85(x55)
        /// </summary>
        public static readonly short Mp3 = 0x55;
    }
}
