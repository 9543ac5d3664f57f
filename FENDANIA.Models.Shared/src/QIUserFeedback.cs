using FENDANIA.Models.Shared.V1;

namespace FENDANIA.Models.Shared;

/// <summary>
/// Wire shape of the in-app feedback/bug report.
/// </summary>
public class QIUserFeedback : IUserFeedback
{
    /// <summary>
    /// The null! initializers only silence nullable warnings. All four strings start as null until
    /// the sender or deserializer sets them, so readers of an unfilled instance still see null.
    /// </summary>
    public string Subject { get; set; } = null!;
    public string Message { get; set; } = null!;
    public string Context { get; set; } = null!;
    public string Email { get; set; } = null!;
    public UserFeedbackType FeedbackType { get; set; }
    public bool ReplyRequest { get; set; }

    /// <summary>Attachment MIME type.</summary>
    public string AttachmentContentType { get; set; }
    /// <summary>Attachment file name.</summary>
    public string AttachmentFileName { get; set; }
    /// <summary>Attachment bytes.</summary>
    public byte[] AttachmentContent { get; set; }
    /// <summary>Log bytes.</summary>
    public byte[] LogContent { get; set; }
    /// <summary>Selected diagnostic log files.</summary>
    public IList<FeedbackLogFile> LogFiles { get; set; }
}
