namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// Receives the messages that a transport delivers. The calling program hands it in.
    /// </summary>
    public interface IMessageProcessor
    {
        /// <summary>
        /// Processes one delivered message.
        /// </summary>
        /// <param name="args">The delivered message.</param>
        void processMessage(ESBDeliveryEventArgs args);
    }
}
