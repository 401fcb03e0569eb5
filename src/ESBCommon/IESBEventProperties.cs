using System.Collections.Generic;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// The transport-neutral properties of a message.
    /// </summary>
    public interface IESBEventProperties
    {
        /// <summary> The correlation id </summary>
        string CorrelationId { get; set; }

        /// <summary> The message id </summary>
        string MessageId { get; set; }

        /// <summary> The route that replies go to </summary>
        string ReplyTo { get; set; }

        /// <summary> The message headers </summary>
        IDictionary<string, object> Headers { get; set; }
    }
}
