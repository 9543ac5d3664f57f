/*
 * Immutable record holding an exception's type name, message and version text as strings.
 */
namespace FENDANIA.Models.Shared;

public record SWException(
    string ExceptionType,
    string Message,
    string QIVersion);
