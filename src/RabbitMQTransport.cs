using Bravilio.ixreRio.ESBCommon;
using System;
using System.Collections.Generic;
using System.Threading;
using RabbitMQ.Client;
using log4net;
using System.Text;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Framing;

namespace Bravilio.ixreRio.RabbitMQTransport
{
    /// <summary>
    /// Support for RabbitMQ Message Broker
    /// </summary>
    public class RabbitMQTransport : IESBTransport, IDisposable
    {
        /// <summary> Logger for this class </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(RabbitMQTransport));

        /// <summary> The factory used to create connections </summary> 
        ConnectionFactory factory;

        private bool serviceRunning;
        private Thread serviceThread;
        private IModel channel;
        private int messageCount;
        private IMessageProcessor processor;
        public IMessageProcessor Processor
        {
            set
            {
                // The assignment is only skipped when the same processor is set again.
                if (this.processor != value)
                {
                    this.processor = value;
                }

            }
        }

        private System.Collections.Generic.Dictionary<string, string> configuration;

        /// <summary> The exchange name</summary>
        private String exchange;

        /// <summary> The routing key</summary>
        private String route;

        /// <summary> Is the queue bound to the exchange auto delete</summary>
        private Boolean isExchangeAutoDelete = true;

        /// <summary> Is the queue auto delete</summary>
        private Boolean isQueueAutoDelete = true;

        /// <summary> Is a worker</summary>
        private Boolean isWorker;

        /// <summary> Has the queue been purged since the service thread started</summary>
        private Boolean isQueuePurged;

        private static Int32 DEQUEUE_TIMEOUT = 100;

        /// <summary> The last exception </summary>
        private Exception lastException;

        public Exception LastException
        {
            get
            {
                return this.lastException;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public RabbitMQTransport ()
		{
            this.factory = new ConnectionFactory();
        }

        /// <summary>
        /// Configures the RabbitMQ Message Broker Transport. The calling class
        /// should call this prior to calling initialize().
        /// </summary>
        public void configure(System.Collections.Generic.Dictionary<string, string> configuration)
        {
            this.configuration = configuration;

            if (logger.IsInfoEnabled)
            {
                StringBuilder sb;
                sb= new StringBuilder("RabbitMQ Configuration for (");
                sb.Append(this.exchange).Append(", ").Append(this.route).Append("):")
                        .Append(Environment.NewLine);

                foreach(String key in configuration.Keys)
                {
                    sb.Append(key).Append(": ").Append(configuration[key])
                            .Append(Environment.NewLine);

                }
                logger.Info(sb.ToString());
            }
        }

        /// <summary>
        /// Initializes the system to allow unloading.
        /// </summary>
        public void initialize()
        {
           
            logger.Info("Creating the ESB connection handler service thread("
                      + this.exchange + ", " + this.route + ").");
            // Settings are read from the dictionary passed to configure(Dictionary), which must
            // therefore be called first.
            this.configure();

            // bind to the configured broker, exchange and queue
            this.serviceRunning = true;
            // Each call starts a new service thread, so initialize() must not be called twice
            // without terminate() in between.
            this.serviceThread = new Thread(new ThreadStart(this.run));
            this.serviceThread.Start();

            // wait for service initialization
            while (this.serviceRunning && this.channel == null)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Initializes the system to allow unloading.
        /// </summary>
        /// <param name="timeout">Time to wait for the transport layer to become available.</param>
        public void initialize(int timeout)
        {
            logger.Info("Creating the ESB connection handler service thread("
                      + this.exchange + ", " + this.route + ").");
            this.configure();

            // bind to the configured broker, exchange and queue
            this.serviceRunning = true;
            this.serviceThread = new Thread(new ThreadStart(this.run));
            this.serviceThread.Start();
          
            // DateTime.Now is wall-clock time, so a clock change during the wait shortens or
            // lengthens it.
            DateTime startTime = DateTime.Now;
            TimeSpan span = TimeSpan.FromMilliseconds(timeout);
            DateTime endTime = startTime + span;
            // wait for service initialization
            while (this.serviceRunning && this.channel == null)
            {
                Thread.Sleep(100);
                // On timeout this returns without error while the thread keeps trying in the
                // background. Callers can inspect LastException to learn why no channel exists
                // yet.
                if (endTime < DateTime.Now)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Terminates the ESB connection handler thread.
        /// </summary>
        public void terminate()
        {
            logger.Info("Terminating the ESB connection handler service thread("
                      + this.exchange + ", " + this.route + ").");

            this.serviceRunning = false;
            if (this.serviceThread != null)
            {
                // Join waits for the current dequeue timeout plus any message still being
                // processed.
                this.serviceThread.Join();
                this.serviceThread = null;
                // the disposed channel must not end the wait of a later initialize()
                this.channel = null;
            }
        }
        
        public void run()
        {
            this.isQueuePurged = false;

            // broker connection support for auto reconnect(just loop)
            while (this.serviceRunning)
            {
				// The outer loop retries the connection every 100 ms for as long as the service
				// runs, with no limit on attempts.
				try
				{
                    // open the ESB connection
                    using (IConnection conn = this.factory.CreateConnection())
                    {
                        logger.Info("Entering the main service loop("
                              + this.exchange + ", " + this.route + ").");

                        // channel support for auto reconnect (just loop)
                        while (this.serviceRunning && conn.IsOpen)
                        {
                            // A channel failure opens a new channel on the same connection while
                            // it stays open. If the connection drops, control falls back to the
                            // outer loop.
                            try
                            {
                                // open an ESB channel
                                using (this.channel = conn.CreateModel())
                                {
									logger.Info("Starting a communications Channel("
                                        + this.exchange + ", " + this.route + ").");
                                    QueueingBasicConsumer consumer = this.configureChannel(this.channel);			
									logger.Info("Service Ready for Messages(" + this.exchange + ", " + this.route + ").");
									
									// reset the lastException because we are fully functional (note: the caller
									//		should not be polling this thread until it has successfully initialized())
									this.lastException = null;

									this.handleMainReceiveLoop(consumer);

									// make sure to clean channel on exit
									if (!this.serviceRunning)
									{
										// Channel and connection are closed only on shutdown. A
										// receive loop that ends for any other reason falls
										// through to open a new channel.
										channel.Close(Constants.ReplySuccess, "Goodbye");
										conn.Close();
									}
                                }
                            }
                            catch (Exception e)
                            {
                                // set the last exception
                                this.lastException = e;

                                // normally failure on the channel cause this
                                Thread.Sleep(100);
                                logger.Warn("Recovering from abnormal channel termination("
                                      + this.exchange + ", " + this.route + ").", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // set the last exception
                    this.lastException = e;

                    // unable to reach Broker
					Thread.Sleep(100);
                    logger.Warn("Failed to reach the broker("
                              + this.exchange + ", " + this.route + ").", e);
                }
            }
        }

        /// <summary>
        /// Transmits the specified message to the interface for publish or send.
        /// </summary>
        /// <param name="targetRoute">The destination route for which the specified message should be sent.</param>
        /// <param name="props">The event properties.</param>
        /// <param name="message">The message.</param>
        public void publish(string targetRoute, IESBEventProperties props, byte[] message)
        {
            this.publish(this.exchange, targetRoute, props, message);
        }

        /// <summary>
        /// Transmits the specified message to the interface for publish or send.
        /// </summary>
        /// <param name="targetExchange">The target exchange point name.</param>
        /// <param name="targetRoute">The destination route for which the specified message should be sent.</param>
        /// <param name="replyTo">The routing key for the recipient</param>
        /// <param name="correlationID">The correlation id for the event</param>
        /// <param name="bindId">The Binding id for the channel</param>
        /// <param name="message">The message.</param>
        public void publish(string targetExchange, string targetRoute, string replyTo, string correlationID, string bindId, byte[] message)
        {

            // Nothing is published until the service thread has opened a channel.
            if (this.channel != null)
            {
                /**
                 * New construction method for this publish, because publishing
                 * headers occurs in every publish version, we need to do the
                 * addition in this method.
                 */

                   IBasicProperties props = this.channel.CreateBasicProperties();
                   props.Headers = new Dictionary<string, object>();
                   bool msgChange = false;
                   bool hdrChange = false;

                   if (replyTo != null && !replyTo.Equals(""))
                   {
                       props.ReplyTo = replyTo;
                       msgChange = true;
                   }

                   if (correlationID != null && !correlationID.Equals(""))
                   {
                       props.CorrelationId = correlationID;
                       msgChange = true;
                   }

                   if (bindId != null && !bindId.Equals(""))
                   {
                        props.Headers.Add("bindingID", UTF8Encoding.UTF8.GetBytes(bindId));
                        hdrChange = true;
                   }

                   // The exchange header always names this transport's own exchange, not
                   // targetExchange.
                   if (this.exchange != null && !this.exchange.Equals(""))
                   {
                        props.Headers.Add("exchange", UTF8Encoding.UTF8.GetBytes(this.exchange));
                        hdrChange = true;
                   }

                   // Headers are cleared when neither bindingID nor exchange was added, so an
                   // empty dictionary is never sent.
                   if (!hdrChange)
                   {
                       props.Headers = null;
                   }


                   // With nothing set at all, props becomes null. The overload below then applies
                   // no defaults, so no ReplyTo, MessageId or exchange header is added.
                   if (!hdrChange && !msgChange)
                   {
                       props = null;
                   }

                   this.publish(targetExchange, targetRoute, props, message);

            }
 
        }

 

        /// <summary>
        /// Transmits the specified message to the interface for publish or send.
        /// </summary>
        /// <param name="targetExchange">The target exchange point name.</param>
        /// <param name="targetRoute">The destination route for which the specified message should be sent.</param>
        /// <param name="props">The event properties.</param>
        /// <param name="message">The message.</param>
        public void publish(string targetExchange,string targetRoute, IESBEventProperties props, byte[] message)
        {
            IBasicProperties basicProps;
            if (props != null)
            {
                // This needs an open channel. Publishing before initialize() has produced one
                // throws here, because this overload has no guard.
                basicProps = this.channel.CreateBasicProperties();
                if (props.CorrelationId != null)
                {
                    basicProps.CorrelationId = props.CorrelationId;
                }
                if (props.MessageId != null)
                {
                    basicProps.MessageId = props.MessageId;
                }
                else
                {
                    // When the caller gives no MessageId, one is taken from the wrapping counter.
                    basicProps.MessageId = this.getMessageID().ToString();
                }
                if (props.ReplyTo != null)
                {
                    basicProps.ReplyTo = props.ReplyTo;
                }
                else
                {
                    // A missing ReplyTo defaults to this transport's own queue, so replies come
                    // back to it.
                    basicProps.ReplyTo = this.route;
                }
                if (props.Headers != null)
                {
                    basicProps.Headers = new Dictionary<string, object>();
                    var headerEnumerator = props.Headers.GetEnumerator();
                    while (headerEnumerator.MoveNext())
                    {
                        basicProps.Headers.Add(headerEnumerator.Current.Key, headerEnumerator.Current.Value);
                    }

                    // force the ESB exchange header into these events
                    if (!basicProps.Headers.ContainsKey("exchange") && !String.IsNullOrEmpty(this.exchange))
                    {
                        basicProps.Headers.Add("exchange", UTF8Encoding.UTF8.GetBytes(this.exchange));
                    }
                }
                else if (!String.IsNullOrEmpty(this.exchange))
                {
                    basicProps.Headers = new Dictionary<string, object>();
                    basicProps.Headers.Add("exchange", UTF8Encoding.UTF8.GetBytes(this.exchange));
                }

                this.publish(targetExchange, targetRoute, basicProps, message);
                return;
            }
            basicProps = null;
            this.publish(targetExchange, targetRoute, basicProps, message);
        }

        /// <summary>
        /// Closes the connection and performs proper unloading.
        /// </summary>
        public void Dispose()
        {
            this.terminate();
        }

        /// <summary>
        /// Transmits the specified message to the interface for publish or send.
        /// </summary>
        /// <param name="targetExchange">The target exchange point name.</param>
        /// <param name="targetRoute">The destination route for which the specified message should be sent.</param>
        /// <param name="props">The basic message properties for this message.</param>
        /// <param name="message">The message.</param>
        public void publish (string targetExchange, string targetRoute, IBasicProperties props, byte[] message)
		{
			logger.Debug("Publishing message to (" + targetExchange + " : " + targetRoute + "), from (" +
				this.exchange + " : " + this.route + ").");
			
			try
			{
                // Defaults are applied only when properties are given; a null props is published
                // bare.
                if (props != null)
                {
                    // ensure properties are set
                    if (props.ReplyTo == null)
                    {
                        props.ReplyTo = this.route;
                    }

                    if (props.Headers == null && !String.IsNullOrEmpty(this.exchange))
                    {
                        props.Headers = new Dictionary<string, object>();
                        props.Headers.Add("exchange", UTF8Encoding.UTF8.GetBytes(this.exchange));
                    }

                    if (props.MessageId == null)
                    {
                        props.MessageId = this.getMessageID().ToString();
                    }
                }
                // Failures are logged and swallowed, so callers get no sign that a message was not
                // sent.
                this.channel.BasicPublish(targetExchange, targetRoute, props, message);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to send message to (" + targetExchange + " : " + targetRoute + "), from (" +
                    this.exchange + " : " + this.route + ").", e);
            }
		}

        private void configure()
        {
            string broker;
            configuration.TryGetValue("BROKER_ADDRESS", out broker);

            string port;
            configuration.TryGetValue("BROKER_PORT", out port);

    
            configuration.TryGetValue("EXCHANGE", out this.exchange);

            configuration.TryGetValue("QUEUE", out this.route);

            string asWorker;
            configuration.TryGetValue("USE_WORKER", out asWorker);

            string username;
            configuration.TryGetValue("USERNAME", out username);

            string password;
            configuration.TryGetValue("PASSWORD", out password);

            string passEnc;
            configuration.TryGetValue("PASSWORD_ENCODING", out passEnc);

            string exchangeDelete;
            configuration.TryGetValue("EXCHANGE_AUTO_DELETE", out exchangeDelete);

            string queueDelete;
            configuration.TryGetValue("QUEUE_AUTO_DELETE", out queueDelete);

            string deqTimeout;
            configuration.TryGetValue("DEQUEUE_TIMEOUT_TIME", out deqTimeout);

            // static properties - do not change the virtual host or protocol
            this.factory.VirtualHost = "/";

            // the default protocol, AMQP 0-9-1 (the only one RabbitMQ.Client 5.x speaks)
            this.factory.Protocol = Protocols.DefaultProtocol;

            if (!String.IsNullOrEmpty(port))
            {
                // int.Parse throws on a non-numeric BROKER_PORT. The exception escapes
                // initialize() before the service thread is started.
                this.factory.Port = int.Parse(port);
            }
            else
            {
                // -1 makes RabbitMQ.Client use the default port for the chosen protocol.
                this.factory.Port = -1;
            }

            if (!String.IsNullOrEmpty(asWorker))
            {
                // Boolean.Parse accepts only "true" or "false", in any case. Any other text throws
                // here.
                this.isWorker = Boolean.Parse(asWorker);
            }

            if (!String.IsNullOrEmpty(exchangeDelete))
            {
                this.isExchangeAutoDelete = Boolean.Parse(exchangeDelete);
            }
            else
            {
                // With no explicit setting, auto-delete follows the worker flag. For example,
                // USE_WORKER=true gives an exchange that is not auto-deleted, and a missing
                // USE_WORKER gives one that is.
                this.isExchangeAutoDelete = !this.isWorker;
            }

            
            if (!String.IsNullOrEmpty(queueDelete))
            {
                this.isQueueAutoDelete = Boolean.Parse(queueDelete);
            }
            else
            {
                // Same rule as the exchange: workers keep their queue by default, and non-workers
                // let it be deleted.
                this.isQueueAutoDelete = !this.isWorker; 
            }

            // dynamic properties
            this.factory.HostName = broker;

            // default to whatever the library wants!
            if (!String.IsNullOrEmpty(username))
            {
                this.factory.UserName = username;
            }

            if (!String.IsNullOrEmpty(password))
            {
                // decode the password if necessary
                if (!String.IsNullOrEmpty(passEnc))
                {
                    // Any encoding name not listed falls through to the password as given.
                    switch (passEnc)
                    {
                        case "NONE":
                            this.factory.Password = password;
                            break;
                        case "AT_0":
                            this.factory.Password = SimpleCoder.decode(password, 4, 6);
                            break;
                        case "AT_1":
                            this.factory.Password = SimpleExpanderCoder.decode(password);
                            break;

                        default:
                            this.factory.Password = password;
                            break;
                    }
                    
                }
                else
                {
                    this.factory.Password = password;
                }
            }

            // Time to wait on the queue before polling it again
            if (!String.IsNullOrEmpty(deqTimeout))
            {
                Int32 timeout = 0;
                if (Int32.TryParse(deqTimeout, out timeout))
                {
                    // DEQUEUE_TIMEOUT is static, so the last configured instance sets the timeout
                    // for every instance in the process. A value that does not parse leaves the
                    // previous one in place.
                    RabbitMQTransport.DEQUEUE_TIMEOUT = timeout;
                }
            }
        }

        /// <summary>
        /// Configures the RabbitMQ channel and returns the QueueingBasicConsumer.
        /// </summary>
        /// <param name="channel">The channel to configure.</param>
        /// <returns>The QueueingBasicConsumer</returns>
        private QueueingBasicConsumer configureChannel(IModel channel)
        {
            // declarations
            QueueDeclareOk queueDefinition;

            if (this.isWorker)
            {
                // durable channel exists for the worker
                if (!String.IsNullOrEmpty(this.exchange))
                {
                    // A worker declares a named queue whose auto-delete flags come from
                    // configure(), so with the defaults it outlasts this connection and can be
                    // shared by several workers.
                    channel.ExchangeDeclare(this.exchange, ExchangeType.Direct, false, this.isExchangeAutoDelete, null); 

                    queueDefinition = channel.QueueDeclare(this.route, false, false, this.isQueueAutoDelete, null);

                    channel.QueueBind(queueDefinition.QueueName, this.exchange, this.route); 

                }
                else
                {
                    queueDefinition = channel.QueueDeclare(this.route, false, false, this.isQueueAutoDelete, null);
                }

            }
            else
            {
                // basic exchange and transient channel
                if (!String.IsNullOrEmpty(this.exchange))
                {
                    channel.ExchangeDeclare(this.exchange, ExchangeType.Direct, false);
		
                    // A parameterless QueueDeclare gives a server-named, exclusive, auto-delete
                    // queue. Each non-worker instance therefore gets its own queue, bound to the
                    // exchange under the route key.
                    queueDefinition = channel.QueueDeclare();

                    channel.QueueBind(queueDefinition.QueueName, this.exchange, this.route); 
               
                }
                else
                {
                    queueDefinition = channel.QueueDeclare(this.route, false, false, this.isQueueAutoDelete, null);
                }
            }

            // prime the pump by removing all messages in the queue, once a start: a reopened
            // channel keeps the messages still pending
            if (!this.isQueuePurged)
            {
                channel.QueuePurge(queueDefinition.QueueName);
                this.isQueuePurged = true;
            }

            // prefetch 1
            channel.BasicQos(0, 1, false);

            // create the receiver 
            QueueingBasicConsumer consumer = new QueueingBasicConsumer(channel);
            // noAck is false, so every delivery must be acknowledged by hand. With the prefetch of
            // 1 set just above, the broker keeps at most one unacknowledged message on this
            // consumer.
            channel.BasicConsume(queueDefinition.QueueName, false, consumer);

            return consumer;
        }

        /// <summary>
        /// Handles the main receive loop
        /// </summary>
        /// <param name="consumer">The Queue consumer to use.</param>
        private void handleMainReceiveLoop(QueueingBasicConsumer consumer)
        {
            while (this.serviceRunning && this.channel.IsOpen)
            {
                // wait for next message for timeout milliseconds
                BasicDeliverEventArgs deliveryArgs;
                // Dequeue returns false when DEQUEUE_TIMEOUT milliseconds pass with no message, so
                // serviceRunning is rechecked at least that often. This bounds how long
                // terminate() blocks in Join while the queue is idle.
                if (consumer.Queue.Dequeue(DEQUEUE_TIMEOUT, out deliveryArgs))
                {
                    // The ack sits in a finally block, so a message is acknowledged even when
                    // processMessage throws. It is not redelivered, and the exception goes on to
                    // run(), which treats it as a channel failure and opens a new channel.
                    // delivery events have been messy so finish processing quickly
                    try
                    {
                        // convert from RabbitMQ message to ESBMessage
                        IESBEventProperties eventProperties = new ESBEventProperties();
                        // IsHeadersPresent guards against messages sent without headers, which
                        // leave eventProperties.Headers unset.
                        IBasicProperties props = deliveryArgs.BasicProperties;
                        eventProperties.CorrelationId = props.CorrelationId;
                        eventProperties.MessageId = props.MessageId;
                        eventProperties.ReplyTo = props.ReplyTo;
                        if (props.IsHeadersPresent())
                        {
                            eventProperties.Headers = props.Headers;
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("RabbitMQTransport received message (" + eventProperties.MessageId + ", " + eventProperties.CorrelationId + ") from " + eventProperties.ReplyTo + ".");
                        }

                        ESBDeliveryEventArgs msgargs = new ESBDeliveryEventArgs(deliveryArgs.Exchange, deliveryArgs.RoutingKey, 
                            eventProperties, deliveryArgs.Body);

                        // send the message to IESBTransport listeners
                        processor.processMessage(msgargs);
                    }
                    finally
                    {
                        // finally ack
                        channel.BasicAck(deliveryArgs.DeliveryTag, false);
                    }
                }
            }            
        }

        /// <summary>
        /// Gets the message ID as an integer.
        /// </summary>
        int getMessageID()
        {
            // The counter wraps, so ids run 1..999 and then start again at 1. A MessageId
            // therefore repeats every 999 generated ids. The lock keeps publishing threads apart.
            lock (this)
            {
                if (this.messageCount >= 999) this.messageCount = 0;
                this.messageCount += 1;
                return this.messageCount;
            }
        }
    }
}
