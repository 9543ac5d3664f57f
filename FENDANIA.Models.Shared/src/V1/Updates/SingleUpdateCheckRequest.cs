/*
 * Immutable V1 request to check updates for a single app, with each positional parameter marked
 * Required for data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.Models.Shared.V1.Updates;

public sealed record SingleUpdateCheckRequest(
    [Required] string OsVersion,
    [Required] bool IncludeBetas,
    [Required] bool IsPortableApps,
    [Required] AppSoftwareRequest App);
