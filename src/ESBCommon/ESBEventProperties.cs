using System.Collections.Generic;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// The plain holder of a message's properties.
    /// </summary>
    public class ESBEventProperties : IESBEventProperties
    {
        /// <summary> The correlation id </summary>
        public string CorrelationId { get; set; }

        /// <summary> The message id </summary>
        public string MessageId { get; set; }

        /// <summary> The route that replies go to </summary>
        public string ReplyTo { get; set; }

        /// <summary> The message headers </summary>
        public IDictionary<string, object> Headers { get; set; }
    }
}
