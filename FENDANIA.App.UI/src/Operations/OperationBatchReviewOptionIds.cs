/*
 * String ids for batch review options. As const values they are compiled into callers, so changing
 * one means rebuilding those callers.
 */
namespace FENDANIA.App.UI.Operations;

public static class OperationBatchReviewOptionIds
{
    public const string Interactive = "interactive";

    public const string Automatic = "automatic";

    public const string Permanent = "permanent";

    public const string RecycleBin = "recycle-bin";
}
