// Stand-in for the charger's USB boot loader, a device these machines lack. Running it is the
// charger plugged in, stopping it is the charger unplugged. It listens on 127.0.0.1, port
// USB_HID_PORT (default 15750), sends UsbLibrary's link its descriptor, then answers 65-byte
// reports (byte 1 the command) and prints a line for each.
// Usage: mono ChargerBootLoader.exe [image-file] [vendor-id product-id]   (ids in hex)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ChargerBootLoader
{
    static class Program
    {
        const int ReportLength = 65;

        static void Main(string[] args)
        {
            string imageFile = args.Length % 2 == 1 ? args[0] : null;
            int vendorId = args.Length >= 2 ? Convert.ToInt32(args[args.Length - 2], 16) : 0x0483;
            int productId = args.Length >= 2 ? Convert.ToInt32(args[args.Length - 1], 16) : 0x5750;
            string port = Environment.GetEnvironmentVariable("USB_HID_PORT");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port == null ? 15750 : int.Parse(port));
            listener.Start();
            Console.WriteLine("Boot loader {0:X4}:{1:X4} on port {2}", vendorId, productId, ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Host connected");
                    NetworkStream stream = client.GetStream();
                    stream.Write(new byte[] { (byte)(vendorId >> 8), (byte)vendorId, (byte)(productId >> 8), (byte)productId, 0, ReportLength }, 0, 6);
                    try
                    {
                        Serve(stream, imageFile);
                    }
                    catch (IOException)
                    {
                    }
                    Console.WriteLine("Host disconnected");
                }
            }
        }

        static void Serve(NetworkStream stream, string imageFile)
        {
            byte[] image = new byte[0];
            uint checkSum = 0;
            int place = 0;
            int lacking = 0;
            byte[] report = new byte[ReportLength];
            while (true)
            {
                for (int got = 0, n; got < ReportLength; got += n)
                {
                    n = stream.Read(report, got, ReportLength - got);
                    if (n == 0) return;
                }
                byte[] reply = new byte[ReportLength];
                switch (report[1])
                {
                    case 0:
                        Console.WriteLine("0 get information");
                        reply[2] = 0x0E;
                        reply[3] = reply[4] = reply[5] = 0x55;
                        break;
                    case 1:
                        image = new byte[BigEndian(report, 2, 4)];
                        for (int i = 0; i < image.Length; i++) image[i] = 0xFF;
                        checkSum = (uint)BigEndian(report, 6, 4);
                        Console.WriteLine("1 start update: length {0}, checksum {1:X8}", image.Length, checkSum);
                        reply = report;
                        break;
                    case 2:
                        place = (int)BigEndian(report, 2, 4);
                        lacking = (int)BigEndian(report, 6, 2);
                        Console.WriteLine("2 start vector: address {0}, {1} bytes", place, lacking);
                        Array.Copy(report, reply, 8);
                        reply[8] = 1;
                        break;
                    case 3:
                        int count = Math.Min(63, lacking);
                        Array.Copy(report, 2, image, place, count);
                        place += count;
                        lacking -= count;
                        Console.WriteLine("3 code data: {0} bytes, {1} to go", count, lacking);
                        reply = null;
                        break;
                    case 4:
                        uint sum = Sum(image);
                        Console.WriteLine("4 get result: sum {0:X8}, {1}", sum, sum == checkSum ? "good" : "bad");
                        reply[1] = 4;
                        reply[2] = (byte)(sum == checkSum ? 1 : 0);
                        break;
                    case 5:
                        Console.WriteLine("5 execute application: length {0}, checksum {1:X8}", image.Length, Sum(image));
                        if (imageFile != null) File.WriteAllBytes(imageFile, image);
                        reply = null;
                        break;
                    default:
                        Console.WriteLine("{0} unknown command", report[1]);
                        reply = null;
                        break;
                }
                if (reply != null) stream.Write(reply, 0, ReportLength);
            }
        }

        static uint Sum(byte[] image)
        {
            uint sum = 0;
            foreach (byte b in image) sum += b;
            return sum;
        }

        static long BigEndian(byte[] data, int start, int count)
        {
            long value = 0;
            for (int i = start; i < start + count; i++) value = value << 8 | data[i];
            return value;
        }
    }
}
