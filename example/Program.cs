/*
 * Runs a console chat station on the add-in's message window: it checks the arguments, prints each
 * message the window reports, names the station, binds a port and, given a server address,
 * registers there. A background thread reads standard input and hands each line to the window's
 * thread through Invoke, so every send runs where the window lives. At end of input the same
 * thread unregisters, clears the instance and ends the message loop that Application.Run keeps
 * going on the main thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Micaps.AddIn.UDPMessageCenter;

namespace UDPMessageCenter.Example
{
    /// <summary>
    /// Does the host application's part: takes the add-in's window, binds, logs in, prints what
    /// arrives and sends each line of standard input, "NAME TEXT", to that user.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two or four arguments are accepted; any other count exits with 2, which
            // keeps it apart from the bind failure's 1.
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: UDPMessageCenter.Example NAME PORT [SERVER-IP SERVER-PORT]");
                return 2;
            }
            MessageWindow window = MessageInstance.Instance;
            // The handler ignores which property changed and prints the window's latest
            // ReceivedMessage; attaching it before the bind means nothing that arrives right after
            // binding is missed.
            window.PropertyChanged += (sender, e) => Console.WriteLine(Describe(window.ReceivedMessage));
            MessageWindow.setLocalName(args[0]);
            if (!MessageWindow.bindPort(ushort.Parse(args[1])))
            {
                Console.Error.WriteLine("port " + args[1] + " can't be bound");
                return 1;
            }
            string address = MessageWindow.getAddrForPeer();
            ushort port = MessageWindow.getPortForPeer();
            Console.WriteLine("listening on " + address + ":" + port);
            // A station that registers nowhere is the login server of those who register with it.
            string serverIP = args.Length == 4 ? args[2] : address;
            // Without the optional pair, sends go through this station's own address and port,
            // e.g. "alice 20000" uses its own port 20000.
            ushort serverPort = args.Length == 4 ? ushort.Parse(args[3]) : port;
            if (args.Length == 4)
                MessageWindow.regToServer(serverIP, serverPort);

            var input = new Thread(() =>
            {
                string line;
                // ReadLine returns null at end of input or a closed pipe, which ends the loop and
                // starts shutdown.
                while ((line = Console.ReadLine()) != null)
                    window.Invoke((MethodInvoker)(() => Send(window, line, serverIP, serverPort)));
                // Shutdown also goes through Invoke, so unregistering and clearing run on the
                // window's thread before Application.Exit stops its loop.
                window.Invoke((MethodInvoker)(() =>
                {
                    if (args.Length == 4)
                        MessageWindow.unRegFromServer(serverIP, serverPort);
                    MessageWindow.clearInstance();
                    Application.Exit();
                }));
            });
            // A background thread does not keep the process alive while it is blocked in ReadLine.
            input.IsBackground = true;
            input.Start();
            Application.Run();
            return 0;
        }

        private static void Send(MessageWindow window, string line, string serverIP, ushort serverPort)
        {
            int space = line.IndexOf(' ');
            // Lines with no space, or with a space first (empty name), are dropped: "bob hi there"
            // sends "hi there" to bob, while "hello" sends nothing.
            if (space <= 0)
                return;
            string name = line.Substring(0, space), text = line.Substring(space + 1);
            // A null peer IP falls back to the server address, so the data goes through the login
            // server.
            PEERINFO user = window._userList.Find(u => u.m_strPeerName == name);
            // The length passed is the byte count in the system default encoding, not the
            // character count, so non-ASCII text gets its encoded length.
            MessageWindow.sendDataToLiveUser(text, System.Text.Encoding.Default.GetByteCount(text),
                user.m_strPeerIP ?? serverIP, user.m_iPeerPort, name, serverIP, serverPort);
        }

        private static string Describe(object message)
        {
            // The prefix is chosen by runtime type, and bodies keep their leading space, so
            // "NOTIFY hello" prints back as "NOTIFY hello".
            if (message is Products products)
                return "PRODUCTS" + products.Product;
            if (message is Notify notify)
                return "NOTIFY" + notify.NotifyMessage;
            if (message is ServerList servers)
                return "servers: " + string.Join(", ", servers.Servers);
            // Any message that is not one of the three types above falls through to this UserList
            // cast.
            return "users: " + string.Join(", ", ((UserList)message).Users);
        }
    }
}
