/*
 * Small helpers that stop, restart or conditionally restart a DispatcherTimer. RestartTimer and
 * SetTimerAutoReset build on StopTimer, so a restart always begins a fresh interval from the
 * moment of the call.
 */
using System;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF
{
    public static class DispatcherTimerExtensions
    {
        public static void StopTimer(this DispatcherTimer? timer)
        {
            // A null or already stopped timer is left untouched.
            if (timer?.IsEnabled == true){
                timer.IsEnabled = false;
            }
        }

        public static void RestartTimer(this DispatcherTimer timer, TimeSpan timeOut)
        {
            StopTimer(timer);
            timer.Interval = timeOut;
            timer.Start();
        }

        public static void SetTimerAutoReset(this DispatcherTimer timer, bool autoReset, TimeSpan timeOut)
        {
            if (autoReset)
            {
                RestartTimer(timer, timeOut);
            }
            else
            {
                StopTimer(timer);
            }
        }
    }
}
