/*
 * Runs integration tests of the transport against a RabbitMQ broker on localhost. Each test names
 * its exchange and queue with fresh GUID-based names so runs do not collide. A test calls create
 * to configure a transport, or start to also initialize it, assert that it connected and pause one
 * second before publishing. Collector gathers deliveries in a blocking collection, and its next
 * method waits up to five seconds for each one. The tests cover property filling, every publish
 * overload, workers sharing a queue, the default exchange, encoded passwords and connection
 * failures.
 */
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.RabbitMQTransport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Framing;
using Xunit;

namespace Bravilio.ixreRio.RabbitMQTransport.Tests
{
    /// <summary>
    /// Runs the transport's jobs against the RabbitMQ broker on localhost (started by broker.sh).
    /// </summary>
    public class RabbitMQTransportTests
    {
        /// <summary> A processor that keeps what it is handed </summary>
        class Collector : IMessageProcessor
        {
            /// <summary>
            /// A blocking collection lets the delivering thread add messages while the test thread
            /// waits in next.
            /// </summary>
            public readonly BlockingCollection<ESBDeliveryEventArgs> messages = new BlockingCollection<ESBDeliveryEventArgs>();

            /// <summary> When set, the next message is kept and then refused with an exception </summary>
            public bool failNext;

            /// <summary>
            /// The message is added before the throw, so a refused message is still recorded;
            /// clearing failNext first means only one message is refused.
            /// </summary>
            public void processMessage(ESBDeliveryEventArgs args)
            {
                this.messages.Add(args);
                if (this.failNext)
                {
                    this.failNext = false;
                    throw new InvalidOperationException("refused");
                }
            }

            public ESBDeliveryEventArgs next()
            {
                ESBDeliveryEventArgs args;
                // Fails the test when nothing arrives within 5000 ms.
                Assert.True(this.messages.TryTake(out args, 5000), "no message arrived");
                return args;
            }
        }

        static string fresh()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return "test." + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Each setting is "KEY=value", split at its first '='. A setting without '=' makes
        /// Substring(0, -1) throw ArgumentOutOfRangeException. The transport is configured but not
        /// initialized, so failure tests can inspect it.
        /// </summary>
        static RabbitMQTransport create(Collector collector, params string[] settings)
        {
            Dictionary<string, string> configuration = new Dictionary<string, string>
            {
                { "BROKER_ADDRESS", "localhost" }, { "USERNAME", "guest" }, { "PASSWORD", "guest" }
            };
            foreach (string setting in settings)
            {
                int at = setting.IndexOf('=');
                configuration[setting.Substring(0, at)] = setting.Substring(at + 1);
            }
            RabbitMQTransport transport = new RabbitMQTransport();
            transport.Processor = collector;
            transport.configure(configuration);
            return transport;
        }

        /// <summary> Creates and initializes a transport, then gives it time to declare its queue </summary>
        static RabbitMQTransport start(Collector collector, params string[] settings)
        {
            RabbitMQTransport transport = create(collector, settings);
            transport.initialize(10000);
            Assert.Null(transport.LastException);
            // Gives the transport time to declare and bind its queue, so the first publish is not
            // lost.
            Thread.Sleep(1000);
            return transport;
        }

        static string text(object header)
        {
            // Header values arrive as UTF-8 byte arrays; the cast throws InvalidCastException for
            // any other type.
            return Encoding.UTF8.GetString((byte[])header);
        }

        [Fact]
        public void subscriberReceivesWithEventPropertiesFilled()
        {
            string exchange = fresh(), queue = fresh();
            Collector collector = new Collector();
            using (RabbitMQTransport transport = start(collector, "EXCHANGE=" + exchange, "QUEUE=" + queue))
            {
                transport.publish(queue, new ESBEventProperties { CorrelationId = "c1" }, Encoding.UTF8.GetBytes("one"));
                transport.publish(queue, new ESBEventProperties { CorrelationId = "c1" }, Encoding.UTF8.GetBytes("two"));
                foreach (string expected in new[] { "one", "two" })
                {
                    ESBDeliveryEventArgs args = collector.next();
                    Assert.Equal(exchange, args.Exchange);
                    Assert.Equal(queue, args.RoutingKey);
                    Assert.Equal(expected, Encoding.UTF8.GetString(args.Body));
                    Assert.Equal("c1", args.Properties.CorrelationId);
                    // Message ids are expected to count from "1" in publish order.
                    Assert.Equal(expected == "one" ? "1" : "2", args.Properties.MessageId);
                    // ReplyTo is expected to default to the queue, and the exchange header to
                    // carry the exchange name.
                    Assert.Equal(queue, args.Properties.ReplyTo);
                    Assert.Equal(exchange, text(args.Properties.Headers["exchange"]));
                }
            }
        }

        [Fact]
        public void publishWithReplyToCorrelationAndBindingId()
        {
            string exchange = fresh(), queue = fresh();
            // without a channel nothing is published, and nothing is thrown
            new RabbitMQTransport().publish(exchange, queue, "replies", "c7", "b9", new byte[] { 1 });

            Collector collector = new Collector();
            using (RabbitMQTransport transport = start(collector, "EXCHANGE=" + exchange, "QUEUE=" + queue))
            {
                // Uses the overload that takes reply-to, correlation id and binding id as separate
                // strings.
                transport.publish(exchange, queue, "replies", "c7", "b9", Encoding.UTF8.GetBytes("six"));
                ESBDeliveryEventArgs args = collector.next();
                Assert.Equal("six", Encoding.UTF8.GetString(args.Body));
                Assert.Equal("replies", args.Properties.ReplyTo);
                Assert.Equal("c7", args.Properties.CorrelationId);
                // The binding id is expected back as the "bindingID" header.
                Assert.Equal("b9", text(args.Properties.Headers["bindingID"]));
                Assert.Equal(exchange, text(args.Properties.Headers["exchange"]));
            }
        }

        [Fact]
        public void publishWithBasicPropertiesFillsDefaultsAndNullPropertiesGoBare()
        {
            string exchange = fresh(), queue = fresh();
            // without a channel the failure is logged, not thrown
            new RabbitMQTransport().publish(exchange, queue, new BasicProperties(), new byte[] { 1 });

            Collector collector = new Collector();
            using (RabbitMQTransport transport = start(collector, "EXCHANGE=" + exchange, "QUEUE=" + queue))
            {
                // Passes the RabbitMQ client's own properties, and the test expects ReplyTo,
                // MessageId and the exchange header to be filled in around the given correlation
                // id.
                transport.publish(exchange, queue, new BasicProperties { CorrelationId = "c3" }, Encoding.UTF8.GetBytes("basic"));
                ESBDeliveryEventArgs args = collector.next();
                Assert.Equal("c3", args.Properties.CorrelationId);
                Assert.Equal(queue, args.Properties.ReplyTo);
                Assert.Equal("1", args.Properties.MessageId);
                Assert.Equal(exchange, text(args.Properties.Headers["exchange"]));

                // The cast picks the IESBEventProperties overload, because a bare null would also
                // fit the overload that takes the client's properties.
                transport.publish(exchange, queue, (IESBEventProperties)null, Encoding.UTF8.GetBytes("bare"));
                args = collector.next();
                Assert.Equal("bare", Encoding.UTF8.GetString(args.Body));
                // With null properties the message is expected to carry no message id and no
                // headers.
                Assert.Null(args.Properties.MessageId);
                Assert.Null(args.Properties.Headers);
            }
        }

        [Fact]
        public void workersShareOneQueueThatOutlastsThem()
        {
            string exchange = fresh(), queue = fresh();
            Collector first = new Collector(), second = new Collector();
            // Two transports with USE_WORKER set consume from the same queue.
            using (RabbitMQTransport one = start(first, "EXCHANGE=" + exchange, "QUEUE=" + queue, "USE_WORKER=true"))
            using (RabbitMQTransport two = start(second, "EXCHANGE=" + exchange, "QUEUE=" + queue, "USE_WORKER=true"))
            {
                for (int i = 0; i < 10; i++)
                {
                    one.publish(queue, new ESBEventProperties(), Encoding.UTF8.GetBytes("m" + i));
                }
                // Waits up to five seconds for all ten; the extra 500 ms lets any duplicate
                // delivery arrive before counting.
                for (int wait = 0; wait < 50 && first.messages.Count + second.messages.Count < 10; wait++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(500);
                List<string> bodies = first.messages.Concat(second.messages).Select(m => Encoding.UTF8.GetString(m.Body)).ToList();
                Assert.Equal(10, bodies.Count);
                // Ten distinct bodies mean each message came once, and both lists being non-empty
                // means the queue split its work between the workers.
                Assert.Equal(10, bodies.Distinct().Count());
                Assert.NotEmpty(first.messages);
                Assert.NotEmpty(second.messages);
            }

            // a processing error reopens the channel, and the messages still queued are not purged
            Collector failing = new Collector { failNext = true };
            // The queue left by the first block is reused, and this worker refuses its first
            // delivery.
            using (RabbitMQTransport worker = start(failing, "EXCHANGE=" + exchange, "QUEUE=" + queue, "USE_WORKER=true"))
            {
                foreach (string body in new[] { "a", "b", "c" })
                {
                    worker.publish(queue, new ESBEventProperties(), Encoding.UTF8.GetBytes(body));
                }
                // Because the refused message is recorded before the throw, the three takes
                // include it; sorting lets the check ignore arrival order.
                string[] received = { text(failing.next().Body), text(failing.next().Body), text(failing.next().Body) };
                Assert.Equal(new[] { "a", "b", "c" }, received.OrderBy(b => b));
            }

            // with no auto-delete setting a worker's exchange and queue stay on the broker
            using (IConnection connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection())
            using (IModel channel = connection.CreateModel())
            {
                // A passive declare throws when the exchange or queue is missing, so these calls
                // are the assertion. The deletes then clean up what auto-delete would not remove.
                channel.ExchangeDeclarePassive(exchange);
                channel.QueueDeclarePassive(queue);
                channel.QueueDelete(queue);
                channel.ExchangeDelete(exchange);
            }
        }

        [Fact]
        public void plainQueueReceivesWithAndWithoutProperties()
        {
            // With no EXCHANGE setting, publishing to "" uses the broker's default exchange, which
            // routes by queue name.
            string queue = fresh();
            Collector collector = new Collector();
            using (RabbitMQTransport transport = start(collector, "QUEUE=" + queue))
            {
                transport.publish("", queue, new ESBEventProperties(), Encoding.UTF8.GetBytes("props"));
                // Empty correlation and binding ids are passed to test that case.
                transport.publish("", queue, "replyQueue", "", "", Encoding.UTF8.GetBytes("six"));
                transport.publish("", queue, (IESBEventProperties)null, Encoding.UTF8.GetBytes("bare"));

                ESBDeliveryEventArgs args = collector.next();
                Assert.Equal("props", Encoding.UTF8.GetString(args.Body));
                // The delivery reports the default exchange as "".
                Assert.Equal("", args.Exchange);
                Assert.Equal(queue, args.Properties.ReplyTo);
                args = collector.next();
                Assert.Equal("six", Encoding.UTF8.GetString(args.Body));
                Assert.Equal("replyQueue", args.Properties.ReplyTo);
                // The takes expect the three messages in publish order.
                Assert.Equal("bare", Encoding.UTF8.GetString(collector.next().Body));
            }
        }

        [Fact]
        public void encodedPasswordsConnectAndAWrongOneIsReported()
        {
            // Each pair is an encoding name and the password written in that encoding; start
            // asserts that the connection succeeds.
            foreach (string[] password in new[] { new[] { "AT_0", "k{iyx" }, new[] { "AT_1", "6775657374" } })
            {
                string exchange = fresh(), queue = fresh();
                Collector collector = new Collector();
                using (RabbitMQTransport transport = start(collector, "EXCHANGE=" + exchange, "QUEUE=" + queue,
                    "PASSWORD_ENCODING=" + password[0], "PASSWORD=" + password[1]))
                {
                    transport.publish(queue, new ESBEventProperties(), Encoding.UTF8.GetBytes(password[0]));
                    Assert.Equal(password[0], Encoding.UTF8.GetString(collector.next().Body));
                }
            }

            // Uses create rather than start, whose assertion on LastException would fail here.
            RabbitMQTransport refused = create(new Collector(), "EXCHANGE=" + fresh(), "QUEUE=" + fresh(), "PASSWORD=wrong");
            refused.initialize(2000);
            // A refused login is reported through LastException, not thrown.
            Assert.NotNull(refused.LastException);
            refused.terminate();
        }

        [Fact]
        public void noBrokerTimesOutWithLastException()
        {
            // Binding to port 0 gets a free port from the system; stopping the listener leaves
            // that port most likely closed.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            RabbitMQTransport transport = create(new Collector(), "EXCHANGE=" + fresh(), "QUEUE=" + fresh(), "BROKER_PORT=" + closedPort);
            DateTime start = DateTime.Now;
            transport.initialize(2000);
            // The 2000 ms timeout should bound initialize, so it must return well within five
            // seconds.
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(5));
            Assert.NotNull(transport.LastException);
            // Terminate is still called after the failed initialize.
            transport.terminate();
        }
    }
}
