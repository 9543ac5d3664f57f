/*
 * Raises an idle event when no mouse or keyboard input reaches any WPF window for a set number of
 * seconds. Each constructed instance hooks preview mouse-move, mouse-down and key-down for every
 * Window, and each such input restarts a one-shot thread-pool timer while Enabled is true. When
 * the timer fires, the callback raises ApplicationIdle on the application's dispatcher and then
 * restarts the countdown, so the event repeats once per interval for as long as input stays
 * absent.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF.Utils
{
    [DebuggerStepThrough()]
    public class ApplicationIdleTimer
    {
        public ApplicationIdleTimer()
        {
            // Seconds; the default of 180 gives a due time of 180000 ms.
            this.IdleInterval = 180;


            // Class handlers on the preview (tunneling) events see input anywhere in any window,
            // before child elements can mark it handled.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent, new MouseEventHandler(this.OnPreviewMouseMove));
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(this.OnPreviewMouseDown));
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(this.OnPreviewKeyDown));
        }

        public int IdleInterval { get; set; }

        private bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;

                _enabled = value;

                if (!_enabled)
                {
                    if (_idleTimer != null)
                    {
                        _idleTimer.Dispose();
                        _idleTimer = null;
                    }
                }
                else
                {
                    // The period is Infinite, so the timer fires only once; IdleInterval is read
                    // here, so a changed value applies from the next reset.
                    _idleTimer = new Timer(new TimerCallback(this.IdleTimerCallback), null, (this.IdleInterval * 1000), System.Threading.Timeout.Infinite);
                }
            }
        }

        private Timer _idleTimer;

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!this.Enabled)
                return;

            this.ResetTimer();
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!this.Enabled)
                return;

            this.ResetTimer();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!this.Enabled)
                return;

            this.ResetTimer();
        }

        public event ApplicationIdleEventHandler ApplicationIdle;

        public delegate void ApplicationIdleEventHandler(ApplicationIdleEventArgs e);
        [DebuggerStepThrough()]
        public class ApplicationIdleEventArgs : EventArgs
        {
            /// <summary>
            /// IdleDuration is the configured interval, not a measured idle time.
            /// </summary>
            internal ApplicationIdleEventArgs(int idleDurationSeconds)
            {
                this.IdleDuration = TimeSpan.FromSeconds(idleDurationSeconds);
            }

            public TimeSpan IdleDuration { get; private set; }
        }

        private void ResetTimer()
        {
            // Toggling disposes the old timer and creates a new one, restarting the countdown from
            // zero.
            this.Enabled = false;
            this.Enabled = true;
        }

        [DebuggerStepThrough()]
        private void IdleTimerCallback(object state)
        {
            // The callback runs on a thread-pool thread, so it checks whether the timer was
            // disabled since it was scheduled.
            if (!this.Enabled)
                return;

            Trace.WriteLine("IdleTimerCallback at " + DateTime.Now.TimeOfDay.ToString());

            var app = Application.Current;
            try
            {
                // Invoke runs the handlers synchronously on the UI thread; any exception they
                // throw is swallowed by the empty catch.
                app.Dispatcher.Invoke(() =>
                {
                    if (this.ApplicationIdle != null)
                        this.ApplicationIdle(new ApplicationIdleEventArgs(this.IdleInterval));

                    this.ResetTimer();
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
