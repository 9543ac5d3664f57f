/*
 * Receives messages from other windows through a native window created with the given caption.
 * Setting IsEnabled to true creates the handle. WM_COPYDATA text is passed to TextReceived, and
 * the ACTIVATE_APP message raises ActivateApp. Setting IsEnabled to false destroys the handle.
 * WndProc reads both callbacks on every message, so they can be assigned before or after enabling.
 */
using System.Windows.Forms;
using ZalnoRia.Core.Windows.Messaging;
using System;
using System.Diagnostics;

namespace FENDANIA.App.UI.Messaging
{
    public sealed class MessageNativeWindow : NativeWindow, IMessageNativeWindow
    {
        #region [ Fields ]

        private const int WM_COPYDATA = 0x004A;

        public const int ACTIVATE_APP = 1025;

        private bool _isEnabled;

        #endregion

        #region [ Constructor ]

        public MessageNativeWindow()
        {
            Caption = string.Empty;
        }

        public MessageNativeWindow(string caption)
        {
            Caption = caption;
        }
        #endregion

        #region [ Properties ]

        public string Caption { get; }

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Returns false without creating a handle when Caption is null or empty, so a window built
        /// with the parameterless constructor can never be enabled. Errors from handle creation are
        /// traced and also give false.
        /// </summary>
        private bool TryAssignHandle()
        {
            try
            {
                if (string.IsNullOrEmpty(Caption))
                    return false;

                var cp = new CreateParams {Caption = Caption};
                CreateHandle(cp);

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError($"Could not create windows handle for '{Caption}'", e);
            }

            return false;
        }

        public Action<string> TextReceived { get; set; }

        public Action ActivateApp { get; set; }

        protected override void WndProc(ref Message m)
        {
            try
            {
                // Default processing runs before the switch, so the callbacks fire only after the
                // base class has handled the message.
                base.WndProc(ref m);

                switch (m.Msg)
                {
                    case WM_COPYDATA:
                        if (TextReceived == null)
                            return;

                        var text = ZalnoRia.Core.Windows.Messaging.Messaging.GetText(m.LParam);

                        // Null or whitespace-only text is dropped, so TextReceived only gets text
                        // with at least one non-space character.
                        if (string.IsNullOrWhiteSpace(text))
                            return;

                        TextReceived.Invoke(text);
                        break;
                    case ACTIVATE_APP:
                        ActivateApp?.Invoke();
                        break;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("*** NATIVE WINDOW EXCEPTION: " + e);
                // Rethrown after tracing, so the failure still reaches whoever dispatched the
                // message.
                throw;
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;

                if (value)
                {
                    // Stays false if handle creation fails, so a later set to true tries again.
                    _isEnabled = TryAssignHandle();
                }
                else
                {
                    DestroyHandle();
                    _isEnabled = false;
                }
            }
        }
        #endregion
    }
}
