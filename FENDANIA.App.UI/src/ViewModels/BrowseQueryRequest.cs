/*
 * Holds one browse page request: its kind, applied query, page index and generation number, plus
 * its own cancellation source and a task for its outcome.
 */
namespace FENDANIA.App.UI.ViewModels;

/// <summary>Captures one ordered publication request and its cancellation state.</summary>
internal sealed class BrowseQueryRequest
{
    public BrowseQueryRequest(BrowseRequestKind kind, BrowseAppliedQuery query, int pageIndex, int generation)
    {
        Kind = kind;
        Query = query;
        PageIndex = pageIndex;
        Generation = generation;
    }

    public BrowseRequestKind Kind { get; }
    public BrowseAppliedQuery Query { get; }
    public int PageIndex { get; }
    public int Generation { get; }
    public CancellationTokenSource Cancellation { get; } = new();
    /// <summary>
    /// Defaults to an already finished Superseded outcome, so awaiting it before a retrieval task
    /// is assigned gives no commit and no failure.
    /// </summary>
    public Task<BrowseRequestOutcome> Completion { get; set; } = Task.FromResult(BrowseRequestOutcome.Superseded);
}
