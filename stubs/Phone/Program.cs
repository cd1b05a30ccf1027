// Stand-in for the phone app, so that both connection modes can be run where there is no phone.
// It sends the receiver one packet, built from the command line, for a few seconds:
//   Phone push|pull steer axisY lookX lookY accelAxis brakeAxis [button ...]
// push waits for the receiver's discovery on UDP 5554 and sends to the port it advertises; pull
// answers each VSTEER|PULL request on UDP 127.0.0.1:8092.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VirtualSteering.Phone
{
    internal static class Program
    {
        private const int DISCOVERY_PORT = 5554;
        private const int PULL_PORT = 8092;
        private const int RUN_MS = 5000;

        /// <summary>
        /// Button bytes in packet order, after the six floats; 1 is pressed.
        /// </summary>
        private static readonly string[] BUTTONS =
        {
            "accel", "brake", "handbrake", "horn", "camera", "dpadLeft", "dpadRight", "menu", "enter",
            "map", "nitro", "custom1", "custom2", "custom3", "custom4", "custom5", "custom6",
        };

        static int Main(string[] args)
        {
            if (args.Length < 7 || (args[0] != "push" && args[0] != "pull"))
            {
                Console.WriteLine("usage: Phone push|pull steer axisY lookX lookY accelAxis brakeAxis [button ...]");
                Console.WriteLine("buttons: " + string.Join(" ", BUTTONS));
                return 1;
            }

            // 6 little-endian floats, then the 17 button bytes: 41 bytes in all.
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            for (int i = 1; i <= 6; i++) bw.Write(float.Parse(args[i], CultureInfo.InvariantCulture));
            var buttons = new byte[BUTTONS.Length];
            for (int i = 7; i < args.Length; i++)
            {
                int index = Array.IndexOf(BUTTONS, args[i]);
                if (index < 0)
                {
                    Console.WriteLine("unknown button: " + args[i]);
                    return 1;
                }
                buttons[index] = 1;
            }
            bw.Write(buttons);
            byte[] packet = ms.ToArray();

            if (args[0] == "push") Push(packet);
            else Pull(packet);
            return 0;
        }

        private static void Push(byte[] packet)
        {
            using var discovery = new UdpClient(DISCOVERY_PORT);
            var pc = new IPEndPoint(IPAddress.Any, 0);
            string message;
            do
            {
                message = Encoding.UTF8.GetString(discovery.Receive(ref pc));
            }
            while (!message.StartsWith("VSTEER|DISCOVER|"));

            // VSTEER|DISCOVER|NAME=<name>|PORT=<port>
            string[] fields = message.Split('|');
            string name = fields[2].Substring("NAME=".Length);
            int port = int.Parse(fields[3].Substring("PORT=".Length));
            Console.WriteLine($"Found {name} at {pc.Address} port {port}");

            using var data = new UdpClient();
            var target = new IPEndPoint(pc.Address, port);
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < RUN_MS; Thread.Sleep(50))
            {
                data.Send(packet, packet.Length, target);
            }
            Console.WriteLine("Stopped sending");
        }

        private static void Pull(byte[] packet)
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, PULL_PORT));
            server.Client.ReceiveTimeout = 500;
            var pc = new IPEndPoint(IPAddress.Any, 0);
            int answered = 0;
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < RUN_MS;)
            {
                byte[] request;
                try
                {
                    request = server.Receive(ref pc);
                }
                catch (SocketException)
                {
                    continue; // no request within the timeout
                }
                if (Encoding.ASCII.GetString(request) != "VSTEER|PULL") continue;
                server.Send(packet, packet.Length, pc);
                answered++;
            }
            Console.WriteLine($"Answered {answered} requests from {pc.Address}");
        }
    }
}
