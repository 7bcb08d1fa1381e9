using System;
using System.Threading;
using System.Threading.Tasks;

namespace BackgroundProcess {

    /// <summary>
    /// Runs an action once after a delay, or again and again at an interval, until aborted.
    /// </summary>
    public class ExecutionPlan {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public static ExecutionPlan Repeat(int milliseconds, Action action) {
            var plan = new ExecutionPlan();
            plan.Run(milliseconds, action, true);
            return plan;
        }

        public static ExecutionPlan Delay(int milliseconds, Action action) {
            var plan = new ExecutionPlan();
            plan.Run(milliseconds, action, false);
            return plan;
        }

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
