// Stand-in for the third-party USB HID component UsbLibrary, which no registry serves: only the
// members FormLoader calls. It reaches a device over a loopback TCP link instead of the USB bus
// (127.0.0.1, port USB_HID_PORT, default 15750): the device first sends its vendor id, product id
// and output report length, two bytes each, big-endian, then reports of that length go both ways.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class DataRecievedEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public class HIDDevice
    {
        // Output report length of the specified device.
        public static int OutputLength;
    }

    // A device on the link; it is the port's SpecifiedDevice once its ids match.
    public class SpecifiedDevice : HIDDevice
    {
        private readonly UsbHidPort port;
        private readonly NetworkStream stream;
        internal readonly int VendorId;
        internal readonly int ProductId;
        internal readonly int ReportLength;
        internal volatile bool Closed;

        internal SpecifiedDevice(UsbHidPort port, TcpClient client)
        {
            this.port = port;
            stream = client.GetStream();
            byte[] descriptor = Read(6);
            if (descriptor == null)
            {
                throw new IOException("no descriptor");
            }
            VendorId = descriptor[0] << 8 | descriptor[1];
            ProductId = descriptor[2] << 8 | descriptor[3];
            ReportLength = descriptor[4] << 8 | descriptor[5];
            new Thread(ReadReports) { IsBackground = true }.Start();
        }

        public void SendData(byte[] data)
        {
            stream.Write(data, 0, data.Length);
            port.DataSent();
        }

        // Reads exactly count bytes, or returns null when the link closes.
        private byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                n = stream.Read(buffer, got, count - got);
                if (n == 0) return null;
            }
            return buffer;
        }

        private void ReadReports()
        {
            try
            {
                byte[] report;
                while ((report = Read(ReportLength)) != null)
                {
                    port.Recieved(this, report);
                }
            }
            catch (IOException)
            {
            }
            Closed = true;
        }
    }

    public class UsbHidPort
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private readonly System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer();
        private IntPtr handle;
        private SpecifiedDevice device;

        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public SpecifiedDevice SpecifiedDevice { get; private set; }

        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event EventHandler OnDataSend;
        public event DataRecievedEventHandler OnDataRecieved;

        public UsbHidPort()
        {
            watcher.Interval = 500;
            watcher.Tick += Watch;
        }

        // No WM_DEVICECHANGE reaches a window here, so a timer on the UI thread watches the link
        // for as long as the window lives and hands its arrivals and removals to ParseMessages.
        public void RegisterHandle(IntPtr handle)
        {
            this.handle = handle;
            watcher.Start();
        }

        private void Watch(object sender, EventArgs e)
        {
            if (Control.FromHandle(handle) == null)
            {
                watcher.Stop();
            }
            else if (device == null)
            {
                string port = Environment.GetEnvironmentVariable("USB_HID_PORT");
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port == null ? 15750 : int.Parse(port));
                    device = new SpecifiedDevice(this, client);
                }
                catch (Exception ex) when (ex is SocketException || ex is IOException)
                {
                    client.Close();
                    return;
                }
                ParseMessages(WM_DEVICECHANGE, (IntPtr)DBT_DEVICEARRIVAL);
            }
            else if (device.Closed)
            {
                device = null;
                ParseMessages(WM_DEVICECHANGE, (IntPtr)DBT_DEVICEREMOVECOMPLETE);
            }
        }

        public void ParseMessages(int msg, IntPtr wParam)
        {
            if (msg != WM_DEVICECHANGE)
            {
                return;
            }
            if (wParam == (IntPtr)DBT_DEVICEARRIVAL)
            {
                OnDeviceArrived?.Invoke(this, EventArgs.Empty);
            }
            else if (wParam == (IntPtr)DBT_DEVICEREMOVECOMPLETE)
            {
                OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
                CheckDevicePresent();
            }
        }

        public void CheckDevicePresent()
        {
            if (device != null && !device.Closed && device.VendorId == VendorId && device.ProductId == ProductId)
            {
                HIDDevice.OutputLength = device.ReportLength;
                SpecifiedDevice = device;
                OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
            }
            else if (SpecifiedDevice != null)
            {
                SpecifiedDevice = null;
                OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void DataSent()
        {
            OnDataSend?.Invoke(this, EventArgs.Empty);
        }

        // Called on the reader thread, as a real HID read is.
        internal void Recieved(SpecifiedDevice sender, byte[] report)
        {
            if (sender == SpecifiedDevice)
            {
                OnDataRecieved?.Invoke(this, new DataRecievedEventArgs(report));
            }
        }
    }
}
