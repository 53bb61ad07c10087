// Stand-in for Windows' UPnP COM library (UPNPLib); it searches this machine only (SSDP M-SEARCH to 127.0.0.1:1900).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace UPNPLib
{
    public class UPnPDeviceFinder
    {
        private const int SearchMilliseconds = 1000;

        /// <summary>
        /// Sends one M-SEARCH for aTypeUri, collects the answers for about a second, then reads
        /// each answer's description and returns its devices of that type. aFlags is not used.
        /// </summary>
        public UPnPDevices FindByType(string aTypeUri, int aFlags)
        {
            UPnPDevices devices = new UPnPDevices();
            foreach (string location in Search(aTypeUri))
            {
                ReadDescription(location, aTypeUri, devices);
            }
            return devices;
        }

        // Returns the distinct LOCATION values of the answers, in arrival order.
        private static List<string> Search(string aTypeUri)
        {
            List<string> locations = new List<string>();
            string request = "M-SEARCH * HTTP/1.1\r\n"
                + "HOST: 127.0.0.1:1900\r\n"
                + "MAN: \"ssdp:discover\"\r\n"
                + "MX: 1\r\n"
                + "ST: " + aTypeUri + "\r\n"
                + "\r\n";
            byte[] data = Encoding.ASCII.GetBytes(request);

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                socket.SendTo(data, new IPEndPoint(IPAddress.Loopback, 1900));

                byte[] buffer = new byte[4096];
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < SearchMilliseconds)
                {
                    socket.ReceiveTimeout = (int)Math.Max(1, SearchMilliseconds - sw.ElapsedMilliseconds);
                    int len;
                    try
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        len = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // Time-out, or connection-reset when nothing listens on 1900.
                        continue;
                    }
                    string location = GetHeader(Encoding.ASCII.GetString(buffer, 0, len), "LOCATION");
                    if (!string.IsNullOrEmpty(location) && !locations.Contains(location))
                    {
                        locations.Add(location);
                    }
                }
            }
            return locations;
        }

        private static string GetHeader(string aMessage, string aName)
        {
            foreach (string line in aMessage.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                if (0 < colon && string.Equals(line.Substring(0, colon).Trim(), aName, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        // Adds the description's device elements (at any depth) whose deviceType is aTypeUri.
        private static void ReadDescription(string aLocation, string aTypeUri, UPnPDevices aDevices)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Loopback only: no proxy.
                    client.Proxy = null;
                    doc.LoadXml(client.DownloadString(aLocation));
                }
            }
            catch (Exception e) when (e is WebException || e is XmlException)
            {
                // A device whose description cannot be read is left out.
                return;
            }

            foreach (XmlElement device in doc.SelectNodes("//*[local-name()='device']"))
            {
                if (GetChildText(device, "deviceType") != aTypeUri)
                {
                    continue;
                }
                // Only these two properties are filled, while Windows' UPnPDevice also offers
                // FriendlyName, UniqueDeviceName, Children and other properties.
                aDevices.Add(new UPnPDevice
                {
                    ModelName = GetChildText(device, "modelName"),
                    PresentationURL = GetChildText(device, "presentationURL"),
                });
            }
        }

        private static string GetChildText(XmlElement aParent, string aLocalName)
        {
            foreach (XmlNode child in aParent.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.LocalName == aLocalName)
                {
                    return child.InnerText.Trim();
                }
            }
            return string.Empty;
        }
    }
}
