/*
 * Kinds of user feedback, as used by IUserFeedback.FeedbackType. Zero means unspecified.
 */
namespace FENDANIA.Models.Shared;

public enum UserFeedbackType : short
{
    Unspecified = 0,
    General = 1,
    App = 2
}
