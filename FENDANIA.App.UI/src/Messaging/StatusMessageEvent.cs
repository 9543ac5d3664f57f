/*
 * Carries a status message with its log level and optional detail text. SetStatus is the only
 * property settable after construction, and it starts as false.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Messaging
{
    public class StatusMessageEvent
    {
        public LogLevel LogType { get; }
        public object Message { get; }
        public string DetailedMessage { get; }
        public bool SetStatus { get; set; }

        public StatusMessageEvent(LogLevel logType, object message, string detailedMessage = null)
        {
            LogType = logType;
            Message = message;
            DetailedMessage = detailedMessage;
        }
    }
}
