/*
 * Holds one log file attached to feedback: its kind, file name, content type and raw bytes.
 */
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1
{
    public sealed class FeedbackLogFile
    {
        /// <summary>
        /// Stores each argument as given, with no null or size checks; every property stays
        /// settable afterwards.
        /// </summary>
        public FeedbackLogFile(FeedbackLogFileKind kind, string fileName, string contentType, byte[] content)
        {
            Kind = kind;
            FileName = fileName;
            ContentType = contentType;
            Content = content;
        }

        public FeedbackLogFileKind Kind { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }
}
