/*
 * Short-backed license categories, with Undefined as zero.
 */
namespace FENDANIA.Models.Shared;

[Flags]
public enum LicenseTypeEnum : short
{
    All = 597,
    Undefined = 0,
    Freeware = 1,
    Freemium = 2,
    Trial = 3,
    Paid = 4,
    OpenSource = 5,
    Another = 6
}
