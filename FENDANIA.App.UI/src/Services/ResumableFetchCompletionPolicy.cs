/*
 * Whether completion needs metadata validation or accepts a clean end of stream.
 */
namespace FENDANIA.App.UI.Services;

public enum ResumableFetchCompletionPolicy
{
    RequireMetadataValidation,

    AllowCleanEof
}
