// Stand-in for the SharpAvi library's AudioStreamWrapperBase and IAviAudioStreamInternal: only what
// AsyncAudioStreamWrapper uses, a wrapper that hands the writes on to the audio stream it wraps.
using System.Threading.Tasks;

namespace SharpAvi.Output
{
    internal interface IAviAudioStreamInternal
    {
        void WriteBlock(byte[] data, int startIndex, int length);

        void FinishWriting();
    }

    internal abstract class AudioStreamWrapperBase
    {
        private readonly IAviAudioStreamInternal baseStream;

        protected AudioStreamWrapperBase(IAviAudioStreamInternal baseStream) { this.baseStream = baseStream; }

        public virtual void WriteBlock(byte[] data, int startIndex, int length) => baseStream.WriteBlock(data, startIndex, length);

        public abstract Task WriteBlockAsync(byte[] data, int startIndex, int length);

        public virtual void FinishWriting() => baseStream.FinishWriting();
    }
}
