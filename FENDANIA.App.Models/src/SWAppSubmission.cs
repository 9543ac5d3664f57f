/*
 * Holds a submission's status, its SubmittedByMe flag and an OpenUrl, all init-only and marked
 * [Required].
 */
using FENDANIA.Models.Shared;
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.App.Models;

public class SWAppSubmission
{
    [Required]
    public bool SubmittedByMe { get; init; }
    [Required]
    public SubmitStatusEnum SubmitStatus { get; init; }
    [Required]
    public string OpenUrl { get; init; } = null!;
}
