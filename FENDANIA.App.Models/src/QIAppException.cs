/*
 * Application exception carrying a message and an optional inner exception.
 */
namespace FENDANIA.App.Models;
public class QIAppException(string message, Exception? innerException = null)
    : Exception(message, innerException);
