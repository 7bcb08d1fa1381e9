using System;
using System.Threading;
using System.Threading.Tasks;

namespace BackgroundProcess {

    /// <summary>
    /// Runs an action once after a delay, or again and again at an interval, until aborted.
    /// </summary>
    public class ExecutionPlan {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        private ExecutionPlan(int milliseconds, Action action, bool repeat) { Run(milliseconds, action, repeat); }

        public static ExecutionPlan Repeat(int milliseconds, Action action) => new ExecutionPlan(milliseconds, action, true);

        public static ExecutionPlan Delay(int milliseconds, Action action) => new ExecutionPlan(milliseconds, action, false);

        private async void Run(int milliseconds, Action action, bool repeat) {
            try {
                do {
                    await Task.Delay(milliseconds, cancellation.Token);
                    action();
                } while (repeat);
            }
            catch (TaskCanceledException) {
            }
        }

        public void Abort() { cancellation.Cancel(); }
    }
}
