// Controller stand-in: command line host, "ControllerStandIn.exe <port> <units>".
using System;
using System.Threading;

namespace ControllerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            int units;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || !int.TryParse(args[1], out units))
            {
                Console.WriteLine("usage: ControllerStandIn.exe <port> <units>");
                return 1;
            }

            using (Controller controller = new Controller(port, units))
            {
                Console.WriteLine("SSDP on udp 127.0.0.1:1900, description on {0}, commands on tcp 127.0.0.1:{1}, {2} unit(s)",
                    controller.DescriptionUrl, controller.Port, units);
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                if (Console.ReadLine() == null)
                {
                    // No stdin: run until killed.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
