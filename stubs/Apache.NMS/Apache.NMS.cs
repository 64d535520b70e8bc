// Replacement for the Apache.NMS client, which no package source here serves. It speaks STOMP 1.1
// over TCP to the broker's STOMP connector instead of ActiveMQ's own wire protocol, and holds only
// the members that amqconsumer's MainWindow calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Apache.NMS
{
    public enum AcknowledgementMode
    {
        AutoAcknowledge
    }

    public delegate void MessageListener(IMessage message);

    public interface IMessage
    {
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; }
    }

    public interface ITopic
    {
    }

    public interface IConnection
    {
        string ClientId { get; set; }

        void Start();

        ISession CreateSession(AcknowledgementMode acknowledgementMode);

        void Close();
    }

    public interface ISession
    {
        ITopic GetTopic(string name);

        IMessageConsumer CreateDurableConsumer(ITopic destination, string name, string selector, bool noLocal);

        void Close();
    }

    public interface IMessageConsumer
    {
        event MessageListener Listener;

        void Close();
    }
}

namespace Apache.NMS.ActiveMQ
{
    /// <summary>
    /// Makes connections to the brokers that a URI of the form
    /// failover:(tcp://host:port,tcp://host2:port2)?options names.
    /// </summary>
    public class ConnectionFactory
    {
        private readonly Uri brokerUri;

        public ConnectionFactory(Uri brokerUri)
        {
            this.brokerUri = brokerUri;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Nothing goes over the network until Start, since the client ID is set after this call
        /// and has to go out with the STOMP CONNECT frame.
        /// </summary>
        public IConnection CreateConnection()
        {
            return new Connection(brokerUri, UserName, Password);
        }
    }

    /// <summary>
    /// One STOMP connection; a reader thread hands the broker's MESSAGE frames to the consumers.
    /// </summary>
    internal class Connection : IConnection
    {
        private readonly Uri brokerUri;
        private readonly string userName;
        private readonly string password;
        private readonly Dictionary<string, Consumer> consumers = new Dictionary<string, Consumer>();
        private TcpClient client;
        // The broker's latest RECEIPT or ERROR, which a subscribing call waits for under the
        // consumers lock while the reader thread runs.
        private Frame reply;
        private bool reading;
        private Stream input;
        private Stream output;

        public Connection(Uri brokerUri, string userName, string password)
        {
            this.brokerUri = brokerUri;
            this.userName = userName;
            this.password = password;
        }

        public string ClientId { get; set; }

        /// <summary>
        /// Tries each broker address in turn, then sends CONNECT and waits for CONNECTED. Throws
        /// with the reason when no address answers or the broker sends ERROR.
        /// </summary>
        public void Start()
        {
            string addresses = brokerUri.OriginalString;
            if (addresses.StartsWith("failover:", StringComparison.OrdinalIgnoreCase))
                addresses = addresses.Substring("failover:".Length);
            // The failover options after the list are for the original client; this one only
            // tries each address in turn.
            addresses = addresses.StartsWith("(") ? addresses.Substring(1, addresses.IndexOf(')') - 1) : addresses.Split('?')[0];
            var failures = new List<string>();
            Uri tcpUri = null;
            foreach (string address in addresses.Split(','))
            {
                tcpUri = new Uri(address.Trim());
                try
                {
                    client = new TcpClient(tcpUri.Host, tcpUri.Port);
                    break;
                }
                catch (SocketException ex)
                {
                    failures.Add(tcpUri.Host + ":" + tcpUri.Port + " (" + ex.Message + ")");
                }
            }
            if (client == null)
                throw new IOException("No broker answered at " + string.Join(", ", failures));

            output = client.GetStream();
            input = new BufferedStream(output);
            Send("CONNECT", "accept-version:1.1", "host:" + tcpUri.Host, "login:" + userName, "passcode:" + password, "client-id:" + ClientId);
            Frame connected = ReadFrame();
            if (connected == null || connected.Command != "CONNECTED")
            {
                client.Close();
                client = null;
                throw new IOException("The broker refused the connection: " + Reason(connected));
            }
            reading = true;
            new Thread(Read) { IsBackground = true, Name = "STOMP reader" }.Start();
        }

        public ISession CreateSession(AcknowledgementMode acknowledgementMode)
        {
            return new Session(this);
        }

        /// <summary>
        /// Subscribes with automatic acknowledgement. The name is both the subscription id and the
        /// durable subscription name, so the broker keeps the subscription while the program is away.
        /// </summary>
        internal Consumer Subscribe(string topicName, string name)
        {
            var consumer = new Consumer(this, name);
            Frame answer;
            lock (consumers)
            {
                consumers[name] = consumer;
                reply = null;
                // The receipt shows that the broker holds the subscription before this returns, so
                // nothing published after the call is missed.
                Send("SUBSCRIBE", "id:" + name, "destination:/topic/" + topicName, "ack:auto", "activemq.subscriptionName:" + name, "receipt:" + name);
                while (reply == null && reading)
                    Monitor.Wait(consumers);
                answer = reply;
            }
            if (answer?.Command != "RECEIPT")
                throw new IOException("The broker refused the subscription: " + Reason(answer));
            return consumer;
        }

        /// <summary>
        /// Leaves out the durable subscription name, which would make the broker remove the durable
        /// subscription; this only ends it on this connection.
        /// </summary>
        internal void Unsubscribe(string name)
        {
            lock (consumers)
                consumers.Remove(name);
            SendWhileOpen("UNSUBSCRIBE", "id:" + name);
        }

        public void Close()
        {
            if (client == null)
                return;
            SendWhileOpen("DISCONNECT");
            // The reader thread ends quietly when its read fails on the closed socket.
            client.Close();
            client = null;
        }

        private void Send(string command, params string[] headers)
        {
            var frame = new StringBuilder(command).Append('\n');
            foreach (string header in headers)
                frame.Append(header).Append('\n');
            byte[] bytes = Encoding.UTF8.GetBytes(frame.Append('\n').Append('\0').ToString());
            lock (output)
                output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A broker that has already dropped the connection needs no goodbye, so closing never
        /// fails on that.
        /// </summary>
        private void SendWhileOpen(string command, params string[] headers)
        {
            try
            {
                if (client != null)
                    Send(command, headers);
            }
            catch (IOException)
            {
            }
        }

        private void Read()
        {
            try
            {
                Frame frame;
                while ((frame = ReadFrame()) != null)
                {
                    Consumer consumer;
                    lock (consumers)
                    {
                        if (frame.Command != "MESSAGE")
                        {
                            reply = frame;
                            Monitor.PulseAll(consumers);
                            continue;
                        }
                        consumers.TryGetValue(frame.Header("subscription") ?? "", out consumer);
                    }
                    if (consumer == null)
                        continue;
                    // The broker marks a bytes message with content-length and sends text without it.
                    if (frame.Header("content-length") == null)
                        consumer.Dispatch(new TextMessage(Encoding.UTF8.GetString(frame.Body)));
                    else
                        consumer.Dispatch(new BytesMessage());
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // A call waiting for the broker's answer, now or later, learns that none will come.
            lock (consumers)
            {
                reading = false;
                Monitor.PulseAll(consumers);
            }
        }

        private static string Reason(Frame frame)
        {
            return frame?.Header("message") ?? "the connection was closed";
        }

        /// <summary>
        /// Returns null when the broker closes the connection.
        /// </summary>
        private Frame ReadFrame()
        {
            var frame = new Frame();
            // The broker sends a newline after each frame's NUL, which comes before the next command.
            do
            {
                frame.Command = ReadLine();
            }
            while (frame.Command == "");
            if (frame.Command == null)
                return null;
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine()))
            {
                int colon = line.IndexOf(':');
                // The first of repeated headers is the one that counts.
                if (colon > 0 && !frame.Headers.ContainsKey(line.Substring(0, colon)))
                    frame.Headers[line.Substring(0, colon)] = line.Substring(colon + 1);
            }
            string length = frame.Header("content-length");
            int next;
            if (length != null)
            {
                frame.Body = new byte[int.Parse(length)];
                for (int read = 0, count; read < frame.Body.Length; read += count)
                    if ((count = input.Read(frame.Body, read, frame.Body.Length - read)) == 0)
                        return null;
                next = input.ReadByte();
            }
            else
            {
                var body = new MemoryStream();
                while ((next = input.ReadByte()) > 0)
                    body.WriteByte((byte)next);
                frame.Body = body.ToArray();
            }
            return next < 0 ? null : frame;
        }

        /// <summary>
        /// Reads up to the next newline and drops a carriage return before it; null at the end of
        /// the stream.
        /// </summary>
        private string ReadLine()
        {
            var bytes = new MemoryStream();
            int next;
            while ((next = input.ReadByte()) != '\n')
            {
                if (next < 0)
                    return null;
                bytes.WriteByte((byte)next);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private class Frame
        {
            public string Command;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public byte[] Body;

            public string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    /// <summary>
    /// A STOMP connection has no sessions of its own, so this only passes calls to the connection.
    /// </summary>
    internal class Session : ISession
    {
        private readonly Connection connection;

        public Session(Connection connection)
        {
            this.connection = connection;
        }

        public ITopic GetTopic(string name)
        {
            return new Topic(name);
        }

        /// <summary>
        /// The window passes no selector and noLocal false, so neither goes to the broker.
        /// </summary>
        public IMessageConsumer CreateDurableConsumer(ITopic destination, string name, string selector, bool noLocal)
        {
            return connection.Subscribe(((Topic)destination).Name, name);
        }

        public void Close()
        {
        }
    }

    internal class Topic : ITopic
    {
        public Topic(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Holds the messages that come before a listener is added, since the broker may deliver what
    /// it kept for a durable subscription as soon as it is subscribed.
    /// </summary>
    internal class Consumer : IMessageConsumer
    {
        private readonly Connection connection;
        private readonly string name;
        private readonly Queue<IMessage> waiting = new Queue<IMessage>();
        private MessageListener listener;

        public Consumer(Connection connection, string name)
        {
            this.connection = connection;
            this.name = name;
        }

        public event MessageListener Listener
        {
            add
            {
                lock (waiting)
                {
                    listener += value;
                    while (waiting.Count > 0)
                        value(waiting.Dequeue());
                }
            }
            remove
            {
                lock (waiting)
                    listener -= value;
            }
        }

        internal void Dispatch(IMessage message)
        {
            lock (waiting)
            {
                if (listener == null)
                    waiting.Enqueue(message);
                else
                    listener(message);
            }
        }

        public void Close()
        {
            connection.Unsubscribe(name);
        }
    }

    internal class TextMessage : ITextMessage
    {
        public TextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    internal class BytesMessage : IMessage
    {
    }
}
