// Controller stand-in: plays the network controller device and its units on 127.0.0.1 (SSDP answer, device description, command protocol).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ControllerStandIn
{
    public class Controller : IDisposable
    {
        private const string DeviceType = "urn:schemas-upnp-org:device:ATCUDevice:1";
        private const string ModelName = "ATDM-1012";
        private const string BootLoaderVersion = "L4.05.008";
        private const int SsdpPort = 1900;

        private readonly object _lock = new object();
        private readonly List<Unit> _units = new List<Unit>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly string _udn = "uuid:" + Guid.NewGuid();
        private TcpListener _command;
        private TcpListener _http;
        private Socket _ssdp;
        private bool _disposed;

        /// <summary>
        /// Starts the command server on aPort (0: a free port), the description server and the
        /// SSDP responder, with aUnits units.
        /// </summary>
        public Controller(int aPort, int aUnits)
        {
            for (int i = 1; i <= aUnits; i++)
            {
                _units.Add(new Unit(i));
            }

            try
            {
                _command = new TcpListener(IPAddress.Loopback, aPort);
                _command.Start();
                Port = ((IPEndPoint)_command.LocalEndpoint).Port;
                PresentationUrl = string.Format("http://127.0.0.1:{0}/", Port);

                _http = new TcpListener(IPAddress.Loopback, 0);
                _http.Start();
                DescriptionUrl = string.Format("http://127.0.0.1:{0}/description.xml", ((IPEndPoint)_http.LocalEndpoint).Port);

                _ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _ssdp.Bind(new IPEndPoint(IPAddress.Loopback, SsdpPort));
            }
            catch
            {
                Dispose();
                throw;
            }

            StartThread(SsdpLoop);
            StartThread(() => AcceptLoop(_http, ServeDescription));
            StartThread(() => AcceptLoop(_command, ServeCommands));
        }

        /// <summary>The command port actually bound.</summary>
        public int Port { get; private set; }

        /// <summary>The presentation URL that the device description gives.</summary>
        public string PresentationUrl { get; set; }

        internal string DescriptionUrl { get; private set; }

        /// <summary>Stops everything, closes the sockets and waits for the threads to end.</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }

            if (_ssdp != null)
            {
                _ssdp.Close();
            }
            if (_http != null)
            {
                _http.Stop();
            }
            if (_command != null)
            {
                _command.Stop();
            }

            Thread[] threads;
            lock (_lock)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                threads = _threads.ToArray();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        private void StartThread(ThreadStart aStart)
        {
            Thread thread = new Thread(aStart);
            thread.IsBackground = true;
            lock (_lock)
            {
                _threads.Add(thread);
            }
            thread.Start();
        }

        // ---- SSDP ----

        private void SsdpLoop()
        {
            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try
                {
                    len = _ssdp.ReceiveFrom(buffer, ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // Closed, or connection-reset from a searcher that has gone.
                    lock (_lock)
                    {
                        if (_disposed)
                        {
                            return;
                        }
                    }
                    continue;
                }

                string st = GetSearchTarget(Encoding.ASCII.GetString(buffer, 0, len));
                if (st != DeviceType && st != "ssdp:all")
                {
                    continue;
                }
                // The answer goes out at once, with no random delay up to the search's MX, and it
                // lacks the EXT and SERVER headers that UPnP 1.0 search responses carry.
                string answer = "HTTP/1.1 200 OK\r\n"
                    + "CACHE-CONTROL: max-age=1800\r\n"
                    + "ST: " + DeviceType + "\r\n"
                    + "USN: " + _udn + "::" + DeviceType + "\r\n"
                    + "LOCATION: " + DescriptionUrl + "\r\n"
                    + "\r\n";
                try
                {
                    _ssdp.SendTo(Encoding.ASCII.GetBytes(answer), from);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        // Returns the ST of an M-SEARCH, or null for any other message.
        private static string GetSearchTarget(string aMessage)
        {
            string[] lines = aMessage.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (!lines[0].StartsWith("M-SEARCH ", StringComparison.Ordinal))
            {
                return null;
            }
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (0 < colon && string.Equals(line.Substring(0, colon).Trim(), "ST", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        // ---- TCP connections ----

        private void AcceptLoop(TcpListener aListener, Action<NetworkStream> aServe)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = aListener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                lock (_lock)
                {
                    if (_disposed)
                    {
                        client.Close();
                        return;
                    }
                    _clients.Add(client);
                    StartThread(() => Serve(client, aServe));
                }
            }
        }

        private void Serve(TcpClient aClient, Action<NetworkStream> aServe)
        {
            try
            {
                aServe(aClient.GetStream());
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The peer went away or Dispose closed the socket.
            }
            finally
            {
                lock (_lock)
                {
                    _clients.Remove(aClient);
                    _threads.Remove(Thread.CurrentThread);
                }
                aClient.Close();
            }
        }

        // ---- Description over HTTP ----

        private void ServeDescription(NetworkStream aStream)
        {
            // Reads the request head; only its first line matters.
            StringBuilder head = new StringBuilder();
            byte[] buffer = new byte[1024];
            while (head.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
            {
                int len = aStream.Read(buffer, 0, buffer.Length);
                if (len == 0)
                {
                    return;
                }
                head.Append(Encoding.ASCII.GetString(buffer, 0, len));
            }
            string[] request = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');

            string status = "404 Not Found";
            string body = string.Empty;
            if (request.Length >= 2 && request[0] == "GET" && request[1] == "/description.xml")
            {
                status = "200 OK";
                // This description omits the manufacturer element, which UPnP 1.0 device
                // descriptions require.
                body = "<?xml version=\"1.0\"?>\r\n"
                    + "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\r\n"
                    + "  <specVersion><major>1</major><minor>0</minor></specVersion>\r\n"
                    + "  <device>\r\n"
                    + "    <deviceType>" + DeviceType + "</deviceType>\r\n"
                    + "    <friendlyName>" + ModelName + "</friendlyName>\r\n"
                    + "    <modelName>" + ModelName + "</modelName>\r\n"
                    + "    <UDN>" + _udn + "</UDN>\r\n"
                    + "    <presentationURL>" + PresentationUrl + "</presentationURL>\r\n"
                    + "  </device>\r\n"
                    + "</root>\r\n";
            }
            byte[] content = Encoding.UTF8.GetBytes(body);
            string header = "HTTP/1.1 " + status + "\r\n"
                + "Content-Type: text/xml; charset=\"utf-8\"\r\n"
                + "Content-Length: " + content.Length + "\r\n"
                + "Connection: close\r\n"
                + "\r\n";
            byte[] reply = new byte[Encoding.ASCII.GetByteCount(header) + content.Length];
            Encoding.ASCII.GetBytes(header, 0, header.Length, reply, 0);
            Array.Copy(content, 0, reply, reply.Length - content.Length, content.Length);
            aStream.Write(reply, 0, reply.Length);
        }

        // ---- Command protocol ----

        private void ServeCommands(NetworkStream aStream)
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            Transfer transfer = null;
            while (true)
            {
                int used = 0;
                string reply = null;
                if (transfer != null && transfer.Received < transfer.Size)
                {
                    // Raw binary: one block of min(block size, bytes left).
                    int block = Math.Min(transfer.BlockSize, transfer.Size - transfer.Received);
                    if (block <= count)
                    {
                        used = block;
                        transfer.Received += block;
                        reply = string.Format("pdata O {0} C1 NC ACK {1}\r", transfer.Topology, transfer.Received);
                    }
                }
                else
                {
                    int end = Array.IndexOf(buffer, (byte)'\r', 0, count);
                    if (0 <= end)
                    {
                        used = end + 1;
                        reply = Execute(Encoding.ASCII.GetString(buffer, 0, end), ref transfer);
                    }
                }

                if (0 < used)
                {
                    count -= used;
                    Array.Copy(buffer, used, buffer, 0, count);
                    byte[] data = Encoding.ASCII.GetBytes(reply);
                    aStream.Write(data, 0, data.Length);
                    continue;
                }

                if (count == buffer.Length)
                {
                    Array.Resize(ref buffer, buffer.Length * 2);
                }
                int len = aStream.Read(buffer, count, buffer.Length - count);
                if (len == 0)
                {
                    return;
                }
                count += len;
            }
        }

        // Runs one command (aText without its \r) and returns the whole reply.
        private string Execute(string aText, ref Transfer aTransfer)
        {
            string echo = aText.TrimEnd(' ');
            string[] words = echo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string payload = null;
            bool ack = false;

            lock (_lock)
            {
                if (words.Length >= 5 && words[0] == "g_peripheral_info")
                {
                    StringBuilder reply = new StringBuilder(echo + " ACK\r");
                    foreach (Unit unit in _units)
                    {
                        reply.AppendFormat("PI {0} 00 NC C0,{1},R4180LK,{2},1,{0},{3}\r", unit.Topology, unit.Serial, unit.Package, unit.Mac);
                    }
                    return reply.ToString();
                }
                if (words.Length >= 5)
                {
                    ack = Run(words, ref aTransfer, out payload);
                }
            }

            return echo + (ack ? " ACK" : " NAK 04") + (payload == null ? string.Empty : " " + payload) + "\r";
        }

        // Runs a command under the lock; false means NAK 04.
        private bool Run(string[] aWords, ref Transfer aTransfer, out string aPayload)
        {
            aPayload = null;
            string param = aWords.Length > 5 ? aWords[5] : null;

            switch (aWords[0])
            {
                case "identify":
                case "rdflp":
                case "reboot":
                case "mente":
                    return true;
            }

            Unit unit = _units.Find(u => u.Topology == aWords[2]);
            if (unit == null)
            {
                return false;
            }

            switch (aWords[0])
            {
                case "gveri":
                case "gverc":
                    aPayload = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"",
                        unit.Package, unit.Mcu, unit.Dsp1090, unit.Fpga, unit.Dsp195First, unit.Dsp195Second);
                    return true;

                case "btver":
                    aPayload = "\"" + BootLoaderVersion + "\"";
                    return true;

                case "upsby":
                case "nvsdef":
                    return true;

                case "szver":
                    if (param == null)
                    {
                        return false;
                    }
                    unit.Package = param;
                    return true;

                case "reset":
                    if (param == "0")
                    {
                        unit.Mode = "APP";
                        return true;
                    }
                    if (param == "1" || param == "2")
                    {
                        unit.Mode = "LODER";
                        return true;
                    }
                    return false;

                case "gmode":
                    aPayload = unit.Mode;
                    return true;

                case "pstart":
                    return StartTransfer(unit, string.Join(" ", aWords, 5, aWords.Length - 5), ref aTransfer);

                case "pend":
                    return EndTransfer(unit, ref aTransfer);

                default:
                    return false;
            }
        }

        // aParams: "<file name>,<size>,<block size>".
        private static bool StartTransfer(Unit aUnit, string aParams, ref Transfer aTransfer)
        {
            string[] fields = aParams.Split(',');
            int size;
            int blockSize;
            if (fields.Length < 3 || fields[0].Length == 0
                || !int.TryParse(fields[1], out size) || size < 0
                || !int.TryParse(fields[2], out blockSize) || blockSize <= 0)
            {
                return false;
            }
            aTransfer = new Transfer
            {
                Topology = aUnit.Topology,
                FileName = fields[0],
                Size = size,
                BlockSize = blockSize,
            };
            return true;
        }

        // Sets the version the transferred file names, when all its bytes arrived.
        private static bool EndTransfer(Unit aUnit, ref Transfer aTransfer)
        {
            if (aTransfer == null || aTransfer.Topology != aUnit.Topology || aTransfer.Received < aTransfer.Size)
            {
                return false;
            }
            string name = aTransfer.FileName;
            aTransfer = null;

            string[] parts = Path.GetFileNameWithoutExtension(name).Split('_');
            if (parts.Length < 3)
            {
                return true;
            }
            string version = parts[2];
            if (name.Contains("MCU"))
            {
                aUnit.Mcu = version;
            }
            else if (name.Contains("495Fp"))
            {
                aUnit.Dsp1090 = version;
            }
            else if (name.Contains("195Fp"))
            {
                aUnit.Dsp195First = version;
                aUnit.Dsp195Second = version;
            }
            else if (name.Contains("FPGA"))
            {
                aUnit.Fpga = version;
            }
            return true;
        }

        private class Unit
        {
            public Unit(int aIndex)
            {
                Topology = aIndex.ToString("D4");
                Serial = "SN" + aIndex.ToString("D4");
                Mac = "00-11-22-33-44-" + aIndex.ToString("X2");
                Package = "001.000.000";
                Mcu = "001.001.000";
                Dsp1090 = "001.002.000";
                Fpga = "001.003.000";
                Dsp195First = "001.004.000";
                Dsp195Second = "001.005.000";
                Mode = "APP";
            }

            public string Topology { get; private set; }
            public string Serial { get; private set; }
            public string Mac { get; private set; }
            public string Package { get; set; }
            public string Mcu { get; set; }
            public string Dsp1090 { get; set; }
            public string Fpga { get; set; }
            public string Dsp195First { get; set; }
            public string Dsp195Second { get; set; }
            public string Mode { get; set; }
        }

        // A file transfer of one connection, from pstart to pend.
        private class Transfer
        {
            public string Topology { get; set; }
            public string FileName { get; set; }
            public int Size { get; set; }
            public int BlockSize { get; set; }
            public int Received { get; set; }
        }
    }
}
