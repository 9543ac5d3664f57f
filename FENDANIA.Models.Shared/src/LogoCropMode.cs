/*
 * Three logo cropping modes: automatic, disabled or forced.
 */
namespace FENDANIA.Models.Shared;

public enum LogoCropMode
{
    Auto,
    Off,
    Force
}
