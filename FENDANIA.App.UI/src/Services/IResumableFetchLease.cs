/*
 * Disposable lease that holds the candidate for a resumable fetch.
 */
namespace FENDANIA.App.UI.Services;

public interface IResumableFetchLease : IDisposable
{
    ResumableFetchCandidate Candidate { get; }
}
