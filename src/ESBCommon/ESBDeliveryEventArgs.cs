using System;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// A message delivered by a transport.
    /// </summary>
    public class ESBDeliveryEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ESBDeliveryEventArgs(string exchange, string routingKey, IESBEventProperties properties, byte[] body)
        {
            this.Exchange = exchange;
            this.RoutingKey = routingKey;
            this.Properties = properties;
            this.Body = body;
        }

        /// <summary> The exchange the message was published to </summary>
        public string Exchange { get; private set; }

        /// <summary> The routing key the message was published with </summary>
        public string RoutingKey { get; private set; }

        /// <summary> The message properties </summary>
        public IESBEventProperties Properties { get; private set; }

        /// <summary> The message body </summary>
        public byte[] Body { get; private set; }
    }
}
