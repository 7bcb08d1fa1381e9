using System.Threading.Tasks;

namespace SharpAvi.Output
{
    /// <summary>
    /// Provides unsynchronized to asunchronous conversion for stream with 'WriteBlock' method.
    /// </summary>
    class AsyncAudioStreamWrapper: AudioStreamWrapperBase
    {
        private readonly SequentialInvoker writeInvoker = new SequentialInvoker();

        public AsyncAudioStreamWrapper(IAviAudioStreamInternal baseStream)
            : base(baseStream)
        {
        }

        public override void WriteBlock(byte[] data, int startIndex, int length)
        {
            // Routed through the same invoker as the async writes so the blocks keep their order.
            writeInvoker.Invoke(() => base.WriteBlock(data, startIndex, length));
        }

        public override Task WriteBlockAsync(byte[] data, int startIndex, int length)
        {
            return writeInvoker.InvokeAsync(() => base.WriteBlock(data, startIndex, length));
        }

        public override void FinishWriting()
        {
            // Need to guarantee the correct ordering of operations.
            writeInvoker.WaitForPendingInvocations();
            // Only after every queued write has run can the base stream be finalized.
            base.FinishWriting();
        }
    }
}
