/*
 * Data for one user feedback submission: text fields, a FeedbackType, an optional attachment with
 * its name and content type, raw log bytes and a list of FeedbackLogFile entries.
 */
using FENDANIA.Models.Shared.V1;
using System.Collections.Generic;

namespace FENDANIA.Models.Shared;

public interface IUserFeedback
{
    public string Subject { get; set; }
    public string Message { get; set; }
    public string Context { get; set; }
    public string Email { get; set; }
    public UserFeedbackType FeedbackType { get; set; }
    public bool ReplyRequest { get; set; }
    public string AttachmentContentType { get; set; }
    public string AttachmentFileName { get; set; }
    /// <summary>
    /// Raw bytes, described by AttachmentContentType and AttachmentFileName.
    /// </summary>
    public byte[] AttachmentContent { get; set; }
    public byte[] LogContent { get; set; }
    public IList<FeedbackLogFile> LogFiles { get; set; }
}
