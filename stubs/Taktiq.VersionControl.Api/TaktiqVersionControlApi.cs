// Stand-in for Taktiq.VersionControl.Api's polling helper, written from ShellViewModel's call.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Taktiq.VersionControl.Api
{
    public static class TaktiqVersionControlApi
    {
        /// <summary>
        /// Checks the condition every interval until it holds or the timeout has passed. It polls on
        /// the thread pool, so the caller may block on the task from the UI thread.
        /// </summary>
        public static Task WaitFor(Func<bool> condition, TimeSpan timeout, TimeSpan interval)
        {
            return Task.Run(async () =>
            {
                var stopwatch = Stopwatch.StartNew();
                while (!condition() && stopwatch.Elapsed < timeout)
                {
                    await Task.Delay(interval).ConfigureAwait(false);
                }
            });
        }
    }
}
