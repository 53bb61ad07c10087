using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using R4180LkUpdateWzd.Models;
using R4180LkUpdateWzd.Properties;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    /// <summary>
    /// Because these tests are in the "controller" collection, xunit runs them one after another
    /// with the other tests there, and they share one ControllerFixture whose constructor has
    /// already set the Port and ConnectionTimeOut settings.
    /// </summary>
    [Collection("controller")]
    public class DeviceTests
    {
        /// <summary>
        /// The fixture is requested only so that it exists before each test runs; the tests use the
        /// settings it wrote, not the object.
        /// </summary>
        public DeviceTests(ControllerFixture aController)
        {
        }

        [Fact]
        public void PortModel_ReadsEveryUnitAndTakesNakAsRefusal()
        {
            var port = new PortModel();
            Assert.True(port.Open("127.0.0.1", Settings.Default.Port, Settings.Default.SockTimeOut));

            Assert.True(port.SyncSendRcvCE("g_peripheral_info O 0000 00 NC C0, \r"));
            // Each reply line split on commas that has at least seven fields gives its sixth field
            // (index 5), and the three values must be the fixture's three units in order.
            Assert.Equal(new[] { "0001", "0002", "0003" },
                port.RecvStr.Split('\r').Select(l => l.Split(',')).Where(f => 7 <= f.Length).Select(f => f[5]));

            // An unknown command must make SyncSend return false, which the test name treats as
            // the controller refusing it with a NAK.
            Assert.False(port.SyncSend("nosuch O 0001 C1 NC \r"));
            port.Close();
        }

        [Fact]
        public void PortModel_TakesANakAtTheStartOfTheReplyAsRefusal()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint
            // for Open.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            Task.Run(() =>
            {
                using (TcpClient client = peer.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] nak = Encoding.ASCII.GetBytes("NAK 04\r");
                    // Each read of one or more bytes is answered with the same NAK line, and the
                    // loop ends when the client closes and Read returns 0.
                    while (0 < stream.Read(new byte[512], 0, 512))
                    {
                        stream.Write(nak, 0, nak.Length);
                    }
                }
            });
            var port = new PortModel();
            Assert.True(port.Open("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, Settings.Default.SockTimeOut));

            // Both calls must fail because the reply begins with NAK, whatever was sent, even
            // three arbitrary bytes.
            Assert.False(port.SyncSend(new byte[] { 1, 2, 3 }));
            Assert.False(port.SyncSendRcvCE("g_peripheral_info O 0000 00 NC C0, \r"));
            port.Close();
            peer.Stop();
        }

        [Fact]
        public void TcpControl_ConnectsResetsTheControllerAndDisconnects()
        {
            var tcp = new TcpControl();
            Assert.True(tcp.Connect("127.0.0.1"));
            Assert.True(tcp.AtdmReset());
            Assert.True(tcp.DisConnect());
        }

        [Fact]
        public void Connect_ToAPortNobodyListensOnFails()
        {
            int port = Settings.Default.Port;
            // The port FreePort returns was released again, so nothing listens there when the
            // connects below try it.
            Settings.Default.Port = FreePort();
            try
            {
                // TcpControl.Connect is given no port, and both it and PortModel.Open must report
                // failure.
                Assert.False(new TcpControl().Connect("127.0.0.1"));
                Assert.False(new PortModel().Open("127.0.0.1", Settings.Default.Port, Settings.Default.SockTimeOut));
            }
            finally
            {
                Settings.Default.Port = port;
            }
        }

        /// <summary>
        /// A listener started on port 0 and stopped at once yields a port the OS had free at that
        /// moment.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
