using System;
using System.Collections.Generic;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// A transport of the enterprise service bus: it is configured, initialized, publishes messages
    /// and hands each message it receives to its processor.
    /// </summary>
    public interface IESBTransport
    {
        /// <summary> The processor that receives each delivered message </summary>
        IMessageProcessor Processor { set; }

        /// <summary> The last exception met while connecting, or null when the transport is ready </summary>
        Exception LastException { get; }

        /// <summary>
        /// Configures the transport. The calling class should call this prior to calling initialize().
        /// </summary>
        void configure(Dictionary<string, string> configuration);

        /// <summary>
        /// Initializes the transport and waits until it is available.
        /// </summary>
        void initialize();

        /// <summary>
        /// Initializes the transport and waits at most timeout milliseconds for it to become available.
        /// </summary>
        void initialize(int timeout);

        /// <summary>
        /// Terminates the transport.
        /// </summary>
        void terminate();

        /// <summary>
        /// Transmits the specified message to the route on the transport's own exchange.
        /// </summary>
        void publish(string targetRoute, IESBEventProperties props, byte[] message);

        /// <summary>
        /// Transmits the specified message with a reply-to, correlation id and binding id.
        /// </summary>
        void publish(string targetExchange, string targetRoute, string replyTo, string correlationID, string bindId, byte[] message);

        /// <summary>
        /// Transmits the specified message to the route on the target exchange.
        /// </summary>
        void publish(string targetExchange, string targetRoute, IESBEventProperties props, byte[] message);
    }
}
