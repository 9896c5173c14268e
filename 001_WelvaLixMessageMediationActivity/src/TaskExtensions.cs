/*
 * Adapts a task to the Begin/End asynchronous pattern. The returned task serves as the
 * IAsyncResult, its AsyncState is the caller's state, and the callback receives it once complete.
 */
using System;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Threading.Tasks;
using System.Threading;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class TaskExtensions
    {
        public static Task<TResult> ToAPM<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
        {
            // If the task already carries the caller's state, it is returned as is, and the
            // callback runs as a continuation with that same task.
            if (task.AsyncState == state)
            {
                if (callback != null)
                    task.ContinueWith(antecedent => callback(task),
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default);

                return task;
            }

            // Otherwise a TaskCompletionSource holding the state mirrors the outcome. Faults copy
            // the inner exceptions, so waiting on the new task shows the original exceptions, not
            // one nested AggregateException.
            var tcs = new TaskCompletionSource<TResult>(state);

            task.ContinueWith(
                antecedent =>
                {
                    if (task.IsFaulted)
                        tcs.TrySetException(task.Exception.InnerExceptions);
                    else if (task.IsCanceled)
                        tcs.TrySetCanceled();
                    else
                        tcs.TrySetResult(task.Result);

                    // The callback runs only after the result is set, so an End method called from
                    // it finds the task already complete.
                    if (callback != null)
                        callback(tcs.Task);
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            return tcs.Task;
        }
    }

}
