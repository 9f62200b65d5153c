/*
 * Runs work off the UI thread as a Task. The work gets its own single-threaded-apartment thread,
 * which the late-bound Windows Shell calls on a Watch need.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App
{
    internal static class TaskHelpers
    {
        public static Task<T> Run<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception e) { done.SetException(e); }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }
    }
}
