/*
 * Runs an action once, after a delay, on the calling thread's dispatcher. The timer stops itself
 * before invoking, and the returned timer can be stopped earlier to cancel.
 */
using System;
using System.Windows.Threading;

namespace DalbeTra.Utilities
{
    public static class DispatcherUtil
    {
        public static DispatcherTimer DispatchWithDelay(TimeSpan delay, Action action)
        {
            var timer = new DispatcherTimer
            {
                Interval = delay
            };

            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                action.Invoke();
            };

            timer.Start();

            return timer;
        }
    }
}
