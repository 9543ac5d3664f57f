namespace FENDANIA.App.UI.Services;

public enum AppRemovalResult
{
    Completed,

    Failed,

    UserCancelled
}
