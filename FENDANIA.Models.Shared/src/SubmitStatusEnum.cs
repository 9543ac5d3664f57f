/*
 * Submission states whose Description attributes give display text that can be read through
 * DescriptionAttribute. Undefined is zero.
 */
using System.ComponentModel;

namespace FENDANIA.Models.Shared;

[Flags]
public enum SubmitStatusEnum : short
{
    Any = 597,
    Undefined = 0,

    [Description("Submitted")]
    Submitted = 1,

    [Description("Processing")]
    Processing = 2,

    [Description("Processed")]
    Processed = 3,

    [Description("Rejected")]
    Rejected = 4,

    [Description("Duplicate")]
    Duplicate = 5
}
