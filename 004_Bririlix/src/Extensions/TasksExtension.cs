/*
 * Races a task against Task.Delay(timeout). If the task finishes first, its result is returned, or
 * its exception is rethrown. Otherwise TimeoutException is thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bririlix.Extensions {
    public static class TasksExtension
    {
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout) 
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource()) 
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                
                if (completedTask == task) 
                {
                    // Cancelling stops the pending delay timer once the task has won.
                    timeoutCancellationTokenSource.Cancel();
                    return await task;
                } 
                else 
                {
                    // The original task is not cancelled and keeps running after the timeout.
                    throw new TimeoutException("The assigned task has timed out.");
                }
            }
        }
    }
}
