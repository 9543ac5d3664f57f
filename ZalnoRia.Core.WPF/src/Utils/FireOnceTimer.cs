/*
 * One-shot timer that runs an action on the dispatcher of the thread that created it, once per
 * start. The tick handler stops the timer before calling the action, so the action does not
 * repeat. Start, Stop and Dispose act on the current timer. Reset, run inside WpfHelper.Invoke,
 * stops the timer and, when asked, replaces it with a new one bound to the dispatcher current
 * there.
 */
using ZalnoRia.Core.WPF.Helpers;
using System;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF.Utils
{
    public sealed class FireOnceTimer : IDisposable
    {
        #region *** Construction/Destruction Region ***
        public FireOnceTimer(Action action, int timeoutMilliseconds) : this(action, TimeSpan.FromMilliseconds(timeoutMilliseconds))
        {
        }
        public FireOnceTimer(Action action, TimeSpan timeout)
        {
            _action = action;
            // The initializer leaves the timer disabled, so nothing fires until Start is called.
            _timer = new DispatcherTimer(timeout, DispatcherPriority.Normal, new EventHandler(FireOnceCallback), Dispatcher.CurrentDispatcher)
            {
                IsEnabled = false
            };
        }
        #endregion
        #region *** Properties Region ***
        public TimeSpan Timeout
        {
            get => _timer.Interval;
            set => _timer.Interval = value;
        }
        #endregion
        #region *** Methods Region ***
        public void Dispose()
        {
            Stop();
        }
        public void Start()
        {
            _timer.Start();
        }
        public void Stop()
        {
            _timer.StopTimer();
        }
        public void Reset(bool startAgain) => WpfHelper.Invoke(() =>
        {
            Stop();
            if (startAgain)
            {
                _timer = new DispatcherTimer(Timeout, DispatcherPriority.Normal, new EventHandler(FireOnceCallback), Dispatcher.CurrentDispatcher);
                _timer.Start();
            }
        }, DispatcherPriority.Normal);
        private void FireOnceCallback(object? sender, EventArgs e)
        {
            // Stopping first lets the action call Start again for another single run.
            Stop();
            _action();
        }
        #endregion
        #region *** Data ***
        private DispatcherTimer? _timer;
        private readonly Action _action;
        #endregion
    }
}
