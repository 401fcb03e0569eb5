/*
 * Runs a small console demo of the transport with itself as the message processor. Settings start
 * from defaults, and any key=value argument overrides or adds one; every other argument becomes a
 * message body. After configure and initialize it publishes each body to the route named by QUEUE
 * and waits up to about five seconds for that many deliveries. It then terminates and returns 1 if
 * the connection failed, otherwise 0.
 */
using Bravilio.ixreRio.ESBCommon;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using log4net.Config;

namespace Bravilio.ixreRio.RabbitMQTransport.Example
{
    /// <summary>
    /// Plays the host program's part: configures the transport, publishes each body and prints what comes back.
    /// </summary>
    public class Program : IMessageProcessor
    {
        /// <summary> How many messages have come back </summary>
        private int received;

        /// <summary>
        /// Prints a message the transport delivers.
        /// </summary>
        public void processMessage(ESBDeliveryEventArgs args)
        {
            Console.WriteLine("Received (" + args.Exchange + " : " + args.RoutingKey + ") id " + args.Properties.MessageId
                + ", correlation " + args.Properties.CorrelationId + ", reply-to " + args.Properties.ReplyTo
                + ": " + Encoding.UTF8.GetString(args.Body));
            // Incremented atomically because Main reads this count in its wait loop while
            // deliveries are being handed in.
            Interlocked.Increment(ref this.received);
        }

        public static int Main(string[] arguments)
        {
            // Gives log4net a basic configuration, so the transport's log output shows up on the
            // console.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "BROKER_ADDRESS", "localhost" }, { "EXCHANGE", "example" }, { "QUEUE", "example" }
            };
            List<string> bodies = new List<string>();
            foreach (string argument in arguments)
            {
                // Requiring at > 0 keeps keys non-empty: "=x" becomes a body, while "a=b=c" splits
                // at the first '=' into key "a" and value "b=c".
                int at = argument.IndexOf('=');
                if (at > 0) settings[argument.Substring(0, at)] = argument.Substring(at + 1);
                else bodies.Add(argument);
            }

            Program program = new Program();
            RabbitMQTransport transport = new RabbitMQTransport();
            transport.Processor = program;
            transport.configure(settings);
            transport.initialize(5000);
            // A failed connection is seen through LastException after initialize returns, not as a
            // thrown exception.
            if (transport.LastException != null)
            {
                Console.Error.WriteLine("No connection: " + transport.LastException.Message);
                // Terminated even after a failed start, so whatever initialize set up is shut
                // down.
                transport.terminate();
                return 1;
            }

            // the queue is declared and bound after initialize() returns
            Thread.Sleep(1000);
            foreach (string body in bodies)
            {
                // Each body goes out with empty properties, using the queue name as the route on
                // the transport's own exchange.
                transport.publish(settings["QUEUE"], new ESBEventProperties(), Encoding.UTF8.GetBytes(body));
            }
            // Polls at most 50 times 100 ms, about five seconds, and stops early once every body
            // has come back. With no bodies the loop never runs.
            for (int wait = 0; wait < 50 && program.received < bodies.Count; wait++)
            {
                Thread.Sleep(100);
            }
            transport.terminate();
            // Returns 0 even when fewer messages came back than were sent.
            return 0;
        }
    }
}
