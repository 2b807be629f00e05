/*
 * Blocks the calling thread until the task finishes. GetAwaiter().GetResult() returns the result
 * or rethrows the task's first exception directly, rather than wrapped in an AggregateException as
 * Task.Result would.
 */
using System;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Extensions
{
    public static class TaskExtension
    {
        [Obsolete("Use only if it's hard to implement await/async.''")]
        public static T SynchronouslyGetResult<T>(this Task<T> thisTask)
        {
            return thisTask.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }

        [Obsolete("Use only if it's hard to implement await/async.''")]
        public static void SynchronouslyGetResult(this Task thisTask)
        {
            thisTask.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }
    }
}
