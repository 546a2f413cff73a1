/*
 * Exercises the add-in end to end over loopback UDP. An xUnit class fixture builds one window on
 * its own message-loop thread, binds it to a port in 20000–20999 and queues every message the
 * window reports. Tests send text to that port and then block on the queue for up to ten seconds,
 * so each assertion waits for the window's thread to handle the datagram. All tests share the
 * fixture's window and its AllMessage list, so counts are measured against a snapshot taken at the
 * start of each test.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Micaps.AddIn.UDPMessageCenter;
using Xunit;

namespace UDPMessageCenter.Tests
{
    /// <summary>
    /// The window as the host uses it: built by MessageInstance.Instance on a thread that runs the
    /// message loop, named "alice" and bound to a free port.
    /// </summary>
    public class Station
    {
        public const string Name = "alice";
        /// <summary>
        /// Filled on the window's thread by the PropertyChanged handler and drained by Next on the
        /// test thread, which waits for items to appear.
        /// </summary>
        public readonly BlockingCollection<object> Received = new BlockingCollection<object>();
        public MessageWindow Window;
        public ushort Port;

        public Station()
        {
            // The constructor waits on this event so that Window and Port are set before any test
            // reads them; Application.Run then keeps that thread's loop running for all the tests.
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Window = MessageInstance.Instance;
                Window.PropertyChanged += (sender, e) => Received.Add(Window.ReceivedMessage);
                MessageWindow.setLocalName(Name);
                Port = MessageWindow.autoBind(20000, 20999);
                ready.Set();
                Application.Run();
            });
            // A background thread lets the test process exit while the loop is still running.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }

        public void Send(string text)
        {
            // The text goes to loopback at the station's own port, so the station receives what it
            // sends; for ASCII text the character count equals the byte count.
            MessageWindow.sendDataToClient(text, text.Length, "127.0.0.1", Port);
        }

        public T Next<T>()
        {
            object message;
            // TryTake waits up to 10000 ms, and IsAssignableFrom both checks the type and returns
            // the cast value; Next<object> accepts any message.
            Assert.True(Received.TryTake(out message, 10000), "nothing received");
            return Assert.IsAssignableFrom<T>(message);
        }
    }

    public class MessageWindowTests : IClassFixture<Station>
    {
        private readonly Station station;

        public MessageWindowTests(Station station)
        {
            this.station = station;
            // A zero port means the fixture bound nothing, so every test stops here.
            Assert.NotEqual(0, station.Port);
        }

        [Fact]
        public void DataSentToTheBoundPortArrivesAsNotifyAndProducts()
        {
            // Earlier tests add to the same shared list, so only the entries after this count are
            // compared.
            int before = station.Window.AllMessage.Count;
            station.Send("NOTIFY hello");
            Notify notify = station.Next<Notify>();
            // The body keeps the space after the keyword: "NOTIFY hello" gives " hello".
            Assert.Equal(" hello", notify.NotifyMessage);
            station.Send("PRODUCTS a b");
            Products products = station.Next<Products>();
            Assert.Equal(" a b", products.Product);
            // ReceivedMessage still holds the object that was last handed to the handler.
            Assert.Same(products, station.Window.ReceivedMessage);
            station.Send("NOTIFY again");
            Assert.Equal(" again", station.Next<Notify>().NotifyMessage);
            station.Send("PRODUCTS c");
            Assert.Equal(" c", station.Next<Products>().Product);
            // Each entry keeps its own body.
            Assert.Equal(new[] { " hello", " a b", " again", " c" }, station.Window.AllMessage.Skip(before)
                .Select(m => m is Notify ? ((Notify)m).NotifyMessage : ((Products)m).Product));
        }

        [Fact]
        public void TextWithoutSpaceAndWarningSignalAddNothing()
        {
            int before = station.Window.AllMessage.Count;
            // "NOTIFY" with no space and the WARNINGSIGNAL line should add nothing. The test
            // relies on both being handled before " end" arrives, so the list grows by exactly
            // one.
            station.Send("NOTIFY");
            station.Send("WARNINGSIGNAL x");
            station.Send("NOTIFY end");
            Assert.Equal(" end", station.Next<Notify>().NotifyMessage);
            Assert.Equal(before + 1, station.Window.AllMessage.Count);
        }

        [Fact]
        public void APortInUseIsNotBound()
        {
            // Binding the port the station already holds fails, and the station keeps receiving on
            // it afterwards.
            Assert.False(MessageWindow.bindPort(station.Port));
            station.Send("NOTIFY still");
            Assert.Equal(" still", station.Next<Notify>().NotifyMessage);
        }

        [Fact]
        public void RegisteringAtItsOwnPortMakesTheStationItsOwnLoginServer()
        {
            // Registering at its own port posts a ServerList holding the station itself, then a
            // UserList whose entry prints as name@server, "alice@alice".
            MessageWindow.regToServer("127.0.0.1", station.Port);
            ServerList servers = station.Next<ServerList>();
            PEERINFO server = servers.Servers.Single();
            Assert.Equal(Station.Name, server.m_strPeerName);
            Assert.Equal(station.Port, server.m_iPeerPort);
            UserList users = station.Next<UserList>();
            Assert.Equal(Station.Name + "@" + Station.Name, users.Users.Single().ToString());

            // bob speaks as the stand-in's stations do (0x01, a letter, his record): he registers at alice
            // and accepts her registration, so each list holds two records.
            byte[] record = new byte[2 + Marshal.SizeOf(typeof(PEERINFO))];
            record[0] = 1;
            record[1] = (byte)'R';
            // bob's name is written into the record's first bytes after the two header bytes, and
            // all other bytes stay zero.
            Encoding.ASCII.GetBytes("bob").CopyTo(record, 2);
            var bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Port 0 lets the system choose bob's port; it is read back so that alice can register
            // at bob.
            ushort bobPort = (ushort)((IPEndPoint)bob.Client.LocalEndPoint).Port;
            bob.Send(record, record.Length, "127.0.0.1", station.Port);
            // The 'R' record adds bob to the user list after alice, shown as "bob@alice".
            Assert.Equal(new[] { "alice@alice", "bob@alice" }, station.Next<UserList>().Users.Select(u => u.ToString()));
            // alice registers at bob, and bob's 'A' reply then adds him to her server list after
            // herself.
            MessageWindow.regToServer("127.0.0.1", bobPort);
            record[1] = (byte)'A';
            bob.Send(record, record.Length, "127.0.0.1", station.Port);
            Assert.Equal(new[] { "alice", "bob" }, station.Next<ServerList>().Servers.Select(s => s.m_strPeerName));
            // Unregistering from bob posts a new server list that holds only alice.
            MessageWindow.unRegFromServer("127.0.0.1", bobPort);
            Assert.Equal(Station.Name, station.Next<ServerList>().Servers.Single().m_strPeerName);

            string text = "NOTIFY live";
            // alice is a live user at station.Port, so the data goes straight to that address and
            // arrives as a Notify.
            MessageWindow.sendDataToLiveUser(text, text.Length, "127.0.0.1", station.Port, Station.Name, "127.0.0.1", station.Port);
            Assert.Equal(" live", station.Next<Notify>().NotifyMessage);

            MessageWindow.unRegFromServer("127.0.0.1", station.Port);
            // The station posts its server list, the server's answer posts the user list: either comes first.
            object[] lists = { station.Next<object>(), station.Next<object>() };
            Assert.Empty(lists.OfType<ServerList>().Single().Servers);
            Assert.Empty(lists.OfType<UserList>().Single().Users);
            // Lists announced before stay as they were.
            Assert.Single(servers.Servers);
            Assert.Single(users.Users);

            // No longer a live user: the data goes through the login server, which takes it as its own.
            text = "NOTIFY forwarded";
            // Port 9 is the peer port given for alice, yet the Notify still arrives at
            // station.Port, so the peer address is not used once the user is gone.
            MessageWindow.sendDataToLiveUser(text, text.Length, "127.0.0.1", 9, Station.Name, "127.0.0.1", station.Port);
            Assert.Equal(" forwarded", station.Next<Notify>().NotifyMessage);
            bob.Close();
        }
    }
}
