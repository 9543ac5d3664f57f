/*
 * Wraps the BrowseAppDto rows returned for an import-candidate browse.
 */
namespace FENDANIA.Models.Shared.V1;

public sealed record BrowseImportCandidatesResponse(IReadOnlyList<BrowseAppDto> Rows);
