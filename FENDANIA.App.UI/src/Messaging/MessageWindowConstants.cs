namespace FENDANIA.App.UI.Messaging
{
    /// <summary>
    /// The caption must match exactly on both sides, since the client locates the receiver window
    /// by this text.
    /// </summary>
    public static class MessageWindowConstants
    {
        /// <summary>
        /// The caption of the message native window
        /// (used by the client to find the message receiver window)
        /// </summary>
        public const string MESSAGE_WINDOW_CAPTION = "QIMessageWindow";
    }
}
