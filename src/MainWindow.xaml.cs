/*
 * Relays each text message from an ActiveMQ topic to a UDP endpoint and reports progress in the
 * listStatus box. When the window loads, Init calls LoadConfiguration to fill the settings fields
 * from the application config, binds the UDP socket, connects to the broker and registers
 * Consumer_Listener on a durable subscription. The listener then sends every text message as a
 * framed UTF-8 datagram and refreshes a timestamp line in the status list. Window_Closing releases
 * the broker objects and the socket that Init managed to create.
 */
using Apache.NMS;
using Apache.NMS.ActiveMQ;
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace amqconsumer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // ActiveMQ objects we need to track
        private IConnection connection;
        /// <summary>
        /// Created by Init and closed by Window_Closing; stays null if the connection attempt
        /// throws first.
        /// </summary>
        private ISession session;
        private IMessageConsumer consumer;

        // For udp forwarding
        private UdpClient udpClient;

        private string VENUE_ID = "";

        /// <summary>
        /// Filled by Int32.TryParse, so a missing or non-numeric setting leaves it at 0.
        /// </summary>
        private int SOURCE_PORT;
        private string DEST_IP = "";
        private int DEST_PORT;

        private string BROKER_USERNAME = "";
        private string BROKER_PASSWORD = "";
        private string BROKER_FAILOVER = "";
        private string TOPIC_NAME = "";
        private string BROKER_CLIENT_ID = "";
        private string BROKER_CONSUMER_ID = "";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true on failure and false on success. Settings are read in a fixed order, and
        /// the first missing key or unparsable port stops the read, so later fields keep their
        /// earlier values. For example, SOURCE_PORT="abc" returns true after VENUE_ID is set and
        /// leaves SOURCE_PORT at 0.
        /// </summary>
        private bool LoadConfiguration()
        {
            if ((VENUE_ID = System.Configuration.ConfigurationManager.AppSettings["VENUE_ID"]) == null)
                return true;

            if (!Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["SOURCE_PORT"], out SOURCE_PORT))
                return true;

            if ((DEST_IP = System.Configuration.ConfigurationManager.AppSettings["DEST_IP"]) == null)
                return true;

            if (!Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["DEST_PORT"], out DEST_PORT))
                return true;

            if ((BROKER_USERNAME = System.Configuration.ConfigurationManager.AppSettings["BROKER_USERNAME"]) == null)
                return true;

            if ((BROKER_PASSWORD = System.Configuration.ConfigurationManager.AppSettings["BROKER_PASSWORD"]) == null)
                return true;

            if ((TOPIC_NAME = System.Configuration.ConfigurationManager.AppSettings["TOPIC_NAME"]) == null)
                return true;

            if ((BROKER_FAILOVER = System.Configuration.ConfigurationManager.AppSettings["BROKER_FAILOVER"]) == null)
                return true;

            if ((BROKER_CLIENT_ID = System.Configuration.ConfigurationManager.AppSettings["BROKER_CLIENT_ID"]) == null)
                return true;

            if ((BROKER_CONSUMER_ID = System.Configuration.ConfigurationManager.AppSettings["BROKER_CONSUMER_ID"]) == null)
                return true;
            return false;
        }

        private void Init()
        {
            if (LoadConfiguration())
            {
                // Every status update goes through Dispatcher.Invoke so the list is changed on its
                // own UI thread, whichever thread calls in.
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("ERROR: Could not load configuration file.");
                });
                return;
            }
            // The socket is bound to the configured local port, so outgoing datagrams leave from
            // SOURCE_PORT. A port in use or a malformed BROKER_FAILOVER is reported like a broker
            // error instead of ending the program.
            try
            {
                udpClient = new UdpClient(SOURCE_PORT);
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("Setting UDP destination to " + DEST_IP + " on port " + DEST_PORT + " using source port " + SOURCE_PORT);
                });
                ConnectionFactory factory = new ConnectionFactory(new Uri(BROKER_FAILOVER));
                factory.UserName = BROKER_USERNAME;
                factory.Password = BROKER_PASSWORD;

                connection = factory.CreateConnection();
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("ClientID " + BROKER_CLIENT_ID);
                });
                // The client ID is set before Start and before the durable consumer is made, since
                // the subscription below is tied to it.
                connection.ClientId = BROKER_CLIENT_ID;
                connection.Start();
                // With AutoAcknowledge the session acknowledges each message itself, without a
                // call from the listener.
                session = connection.CreateSession(AcknowledgementMode.AutoAcknowledge);
                ITopic theTopic = session.GetTopic(TOPIC_NAME);
                // The configured client ID and subscription name stay the same from run to run, so
                // the broker keeps what was published while the program was away.
                consumer = session.CreateDurableConsumer(theTopic, BROKER_CONSUMER_ID, null, false);
                consumer.Listener += Consumer_Listener;
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("Connected to data broker.");
                    listStatus.Items.Add("Using topic " + TOPIC_NAME);
                });
                // The line placed after the heading is the slot that Consumer_Listener later
                // overwrites with the receive time.
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("Data last received at:");
                    if (listStatus.Items.Count > 0)
                    {
                        listStatus.Items.Add("No data received yet.");
                    }
                });
                // Minimizing happens only after the whole connect sequence succeeds, so a failure
                // leaves the error visible.
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                listStatus.Dispatcher.Invoke(() =>
                {
                    listStatus.Items.Add("ERROR: Could not connect to data broker.");
                    listStatus.Items.Add(ex.Message);
                });
            }
        }

        /// <summary>
        /// Messages that are not ITextMessage are skipped without being forwarded or timestamped.
        /// </summary>
        private void Consumer_Listener(IMessage message)
        {
            if (message is ITextMessage msg)
            {
                // The text is wrapped in the start-of-text (0x02) and end-of-text (0x03) control
                // characters. For example, "AB" becomes the 4 bytes 02 41 42 03.
                string relayMessage = "\x02" + msg.Text + "\x03";
                byte[] bytes = new UTF8Encoding(false).GetBytes(relayMessage);
                // One datagram is sent per message, and DEST_IP is passed as a host string that
                // UdpClient resolves on each send.
                udpClient.Send(bytes, bytes.Length, DEST_IP, DEST_PORT);
                listStatus.Dispatcher.Invoke(() =>
                {
                    // The heading is found by its text, and the item right after it is replaced
                    // with the current time. Nothing changes if the heading is missing or is the
                    // last item.
                    int index = listStatus.Items.IndexOf("Data last received at:");
                    if (index >= 0)
                    {
                        index++;
                        if (index < listStatus.Items.Count)
                        {
                            listStatus.Items.RemoveAt(index);
                            listStatus.Items.Insert(index, DateTime.Now.ToString("G"));
                        }
                    }
                });
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Resources close from consumer to connection, then the UDP socket. Each may still be
            // null if Init stopped early or the connection attempt failed.
            if (consumer != null)
                consumer.Close();
            if (session != null)
                session.Close();
            if (connection != null)
                connection.Close();
            if (udpClient != null)
                udpClient.Close();
        }
    }
}
