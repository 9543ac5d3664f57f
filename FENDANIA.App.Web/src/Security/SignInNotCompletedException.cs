namespace FENDANIA.App.Web.Security
{
    /// <summary>
    /// The user did not complete sign-in in the browser within the allowed time.
    /// </summary>
    public sealed class SignInNotCompletedException : Exception
    {
        public SignInNotCompletedException()
            : base("Sign-in was not completed.")
        {
        }

        public SignInNotCompletedException(string message)
            : base(message)
        {
        }

        public SignInNotCompletedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
