// Stand-in MRA controller (the real device cannot be had here): a console program that plays one
// controller on this machine. Options: --address (default 127.0.0.1), --discovery-port (default 30304;
// the app itself holds UDP 30303 on every address) and --state (default state.json beside the program).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace MraDeviceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int discoveryPort = 30304;
            string stateFile = Path.Combine(AppContext.BaseDirectory, "state.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address":
                        address = IPAddress.Parse(args[i + 1]);
                        break;
                    case "--discovery-port":
                        discoveryPort = int.Parse(args[i + 1]);
                        break;
                    case "--state":
                        stateFile = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return;
                }
            }
            MraController controller = new MraController(address, discoveryPort, stateFile);
            controller.Start();
            Console.WriteLine("MRA device stand-in: discovery on UDP " + address + ":" + discoveryPort + ", TCP " + address + ":" + MraController.TcpPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
