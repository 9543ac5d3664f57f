/*
 * Result of a submission: its id, status, whether the caller submitted it, and optional update
 * keys, all set only at initialization.
 */
namespace FENDANIA.Models.Shared.V1.Updates;
public class AppSubmissionResponse
{
    public List<Guid>? UpdateKeys { get; init; }
    public Guid SubmissionId { get; init; }
    public bool SubmittedByMe { get; init; }
    public SubmitStatusEnum SubmitStatus { get; init; }
}
