// Stand-in for the Windows SDK's Windows.Foundation and Windows.Foundation.Collections: the asynchronous
// operation the app service and storage calls return, and the ValueSet their messages carry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        Task<TResult> Task { get; }
    }

    /// <summary>
    /// An operation over a task; the Completed handler runs once the task has ended.
    /// </summary>
    public class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private AsyncOperationCompletedHandler<TResult> completed;

        public AsyncOperation(Task<TResult> task) { Task = task; }

        public static AsyncOperation<TResult> Run(Func<TResult> work) => new AsyncOperation<TResult>(System.Threading.Tasks.Task.Run(work));

        public Task<TResult> Task { get; }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get => completed;
            set
            {
                completed = value;
                Task.ContinueWith(t => value?.Invoke(this,
                    t.IsFaulted ? AsyncStatus.Error : t.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed));
            }
        }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// The members of one message, in the order they were added.
    /// </summary>
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.Task.GetAwaiter();
    }
}
