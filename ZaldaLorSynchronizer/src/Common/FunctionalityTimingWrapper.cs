/*
 * Runs an async operation and, when the PerformanceTrackingViaETW setting is on, times it with a
 * Stopwatch and reports the duration through RequestTimeEventSource. The setting is read once,
 * when the class is first used, and stays fixed after that. Each overload reports through the
 * event that fits its result: an element count, attachment count and sizes, or a plain item-sync
 * duration. If the operation throws, the exception propagates and no event is written.
 */
using ZaldaLor.Synchronizer.Common.Feature;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common
{
    public static class FunctionalityTimingWrapper
    {
        /// <summary>
        /// Static initialization reads the setting through the lazy one-time manager, so later
        /// configuration changes are not picked up by this class.
        /// </summary>
        private static readonly bool ShouldMeasureDuration = new LazyOneTimeWebConfigurationFileFeatureManager("PerformanceTrackingViaETW").IsEnabled;

        public static async Task<int> RunWithDurationMeasure(Func<Task<int>> func, string name)
        {
            if (!ShouldMeasureDuration)
            {
                return await func();
            }

            var sw = Stopwatch.StartNew();
            var result = await func();
            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            // The int returned by the operation is reported as the number of synchronized
            // elements.
            RequestTimeEventSource.Log.CommentsSyncFinished(name, elapsedMilliseconds, result);

            return result;
        }

        public static async Task<PerformanceMetrics.AttachmentSyncResult> RunWithDurationMeasure(Func<Task<PerformanceMetrics.AttachmentSyncResult>> func, string name)
        {
            if (!ShouldMeasureDuration)
            {
                return await func();
            }

            var sw = Stopwatch.StartNew();
            var result = await func();
            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            // Sizes are joined into one comma-separated string; for example, sizes 1024 and 2048
            // become "1024, 2048". Sizes is enumerated only after the elapsed time has been taken.
            string sizesAsString = string.Join(", ", result.Sizes);
            RequestTimeEventSource.Log.AttachmentSyncFinished(name, elapsedMilliseconds, result.Count, sizesAsString);

            return result;
        }

        public static async Task RunItemSyncWithDurationMeasure(Func<Task> func, string name)
        {
            if (!ShouldMeasureDuration)
            {
                await func();
                return;
            }

            var sw = Stopwatch.StartNew();
            await func();
            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            RequestTimeEventSource.Log.SingleItemSync(name, elapsedMilliseconds);
        }

        public static async Task<T> RunFunctionWithDurationMeasureAndReturnResult<T>(Func<Task<T>> func, string name)
        {
            if (!ShouldMeasureDuration)
            {
                return await func();
            }

            var sw = Stopwatch.StartNew();
            var result = await func();
            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            // Reports through the same SingleItemSync event as the non-generic overload; the
            // result itself is not logged.
            RequestTimeEventSource.Log.SingleItemSync(name, elapsedMilliseconds);

            return result;
        }

    }
}
