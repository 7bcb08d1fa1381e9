// Stand-in for the SharpAvi library's SequentialInvoker: runs the actions handed to it one after another, in order.
using System;
using System.Threading.Tasks;

namespace SharpAvi
{
    public class SequentialInvoker
    {
        private readonly object sync = new object();
        private Task last = Task.CompletedTask;

        /// <summary>
        /// The returned task ends when the action has run, after every action handed in before it.
        /// </summary>
        public Task InvokeAsync(Action action)
        {
            lock (sync)
            {
                return last = last.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        public void Invoke(Action action) => InvokeAsync(action).GetAwaiter().GetResult();

        public void WaitForPendingInvocations()
        {
            Task pending;
            lock (sync)
            {
                pending = last;
            }
            pending.ContinueWith(_ => { }).Wait();
        }
    }
}
