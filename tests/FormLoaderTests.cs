using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using usb_loader_host;
using Xunit;

namespace usb_loader_host.Tests
{
    // Drives a shown FormLoader by pumping its messages; the charger stand-in, started on a free
    // port, is the charger plugged in. Message boxes are read and closed from inside their loop.
    public class FormLoaderTests : IDisposable
    {
        private readonly FormLoader form = new FormLoader();
        private readonly List<string> statuses = new List<string>();
        private readonly List<string> messages = new List<string>();
        private readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer();
        private readonly string imageFile = Path.GetTempFileName();
        private readonly int port;
        private Process charger;
        private TcpListener faultyCharger;

        public FormLoaderTests()
        {
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so a charger can bind it later.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("USB_HID_PORT", port.ToString());
            Get("textBox1").TextChanged += (sender, e) => statuses.Add(Get("textBox1").Text);
            boxCloser.Interval = 50;
            boxCloser.Tick += CloseMessageBoxes;
            boxCloser.Start();
            form.Show();
            // Waiting for DownLoad to be enabled holds every test until the form has finished
            // loading its image.
            WaitFor(() => Get("DownLoad").Enabled);
        }

        public void Dispose()
        {
            // Killing the charger here keeps a test's child process from outliving the test.
            Unplug();
            faultyCharger?.Stop();
            boxCloser.Stop();
            form.Close();
            File.Delete(imageFile);
        }

        [Fact]
        public void ShownFormLoadsRomAndEnablesUpdate()
        {
            // rom.hex ends at 0x08004818: 2072 bytes, rounded up to two 2048-byte blocks.
            Assert.Equal("file length:4096", Get("lb_verson").Text);
            Assert.True(Get("DownLoad").Enabled);
        }

        [Fact]
        public void PluggedChargerIsFoundAndShowsBootVersion()
        {
            Plug();
            WaitFor(() => Get("lb_verson").Text == "Boot Version:1.4");
            // GetRange(0, 2) checks order: the generic arrival status must come before the
            // charger-specific one.
            Assert.Equal(new[] { "Found a Device", "My Charger was found" }, statuses.GetRange(0, 2));
        }

        [Fact]
        public void DeviceWithOtherIdsIsNotTakenForTheCharger()
        {
            Plug("1234", "5678");
            WaitFor(() => statuses.Contains("Found a Device"));
            // 1500 ms spans three 500 ms watcher ticks, long enough for a wrongly matched device
            // to show up in statuses.
            Pump(1500);
            Assert.Equal(new[] { "Found a Device" }, statuses);
        }

        [Fact]
        public void UnpluggedChargerIsRemovedAndFoundAgain()
        {
            Plug();
            WaitFor(() => Get("lb_verson").Text == "Boot Version:1.4");
            // Killing the process closes its socket; the reader thread then marks the device
            // closed, and the next watcher tick reports the removal.
            Unplug();
            WaitFor(() => Get("textBox1").Text == "My device was removed");
            Assert.Contains("Device was removed", statuses);
            Assert.Equal("", Get("lb_verson").Text);
            Plug();
            WaitFor(() => Get("lb_verson").Text == "Boot Version:1.4");
        }

        [Fact]
        public void UpdateSendsRomToTheCharger()
        {
            ((Button)Get("DownLoad")).PerformClick();
            // Without a charger the click ends in a single message box.
            Assert.Equal(new[] { "Not Found a Device！" }, messages);

            // One argument is taken as the image file, which command 5 writes the received image
            // to.
            Plug(imageFile);
            WaitFor(() => Get("lb_verson").Text == "Boot Version:1.4");
            for (int update = 1; update <= 2; update++)
            {
                // Deleting the file first means the comparison below passes only if this update
                // wrote it again. The message count grows by one per update after the first box.
                File.Delete(imageFile);
                ((Button)Get("DownLoad")).PerformClick();
                WaitFor(() => messages.Count == 1 + update, 30000);
                Assert.Equal("Upgrade Complete", messages[update]);
                Assert.Equal(100, ((ProgressBar)Get("progressBar1")).Value);
                // 4096 matches the length the form reports for rom.hex.
                Assert.Equal(RomImage(4096), File.ReadAllBytes(imageFile));
            }
        }

        /// <summary>
        /// The inputs are a record with no leading colon, a data record with no extended linear
        /// address record before it, and one byte at 0x0807F000. Each must be refused with its
        /// message and leave FileLoaded false.
        /// </summary>
        [Theory]
        [InlineData("020000040800F2", "Err hex")]
        [InlineData(":0100000000FF\n:00000001FF", "Not STM32 Hex File")]
        [InlineData(":020000040807EB\n:01F00000000F\n:00000001FF", "hex length Err!")]
        public void ConvertToBinRejectsWhatIsNoImage(string hex, string message)
        {
            ConvertToBin(hex);
            Assert.Equal(new[] { message }, messages);
            Assert.False((bool)typeof(FormLoader).GetField("FileLoaded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
        }

        [Fact]
        public void ConvertToBinRoundsAWholeBlockUpToAnotherBlock()
        {
            // The byte 0x12 at 0x08004FFF lands at offset 4095 from 0x08004000, so the data fills
            // exactly 4096 bytes, two 2048-byte blocks. The label still shows 6144: a length that
            // is already a whole number of blocks gains a third. Unwritten bytes stay 0xFF.
            byte[] image = ConvertToBin(":020000040800F2\n:014FFF00129F\n:00000001FF");
            Assert.Equal("file length:6144", Get("lb_verson").Text);
            Assert.Equal(0x12, image[4095]);
            Assert.Equal(0xFF, image[0]);
        }

        // A charger that answers the information request as the boot loader does and the start
        // request with one byte changed, or not at all.
        [Theory]
        [InlineData(true, "start updata err2")]
        [InlineData(false, "start updata err1")]
        public void UpdateStopsOnAWrongOrMissingStartAcknowledgment(bool answer, string message)
        {
            faultyCharger = new TcpListener(IPAddress.Loopback, port);
            faultyCharger.Start();
            new Thread(() =>
            {
                using (TcpClient client = faultyCharger.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Write(new byte[] { 0x04, 0x83, 0x57, 0x50, 0, 65 }, 0, 6);
                    byte[] report = new byte[65];
                    byte[] information = new byte[65];
                    information[2] = 0x0E;
                    information[3] = information[4] = information[5] = 0x55;
                    while (stream.Read(report, 0, 65) == 65)
                    {
                        if (report[1] == 0)
                        {
                            stream.Write(information, 0, 65);
                        }
                        else if (report[1] == 1 && answer)
                        {
                            report[9]++;
                            stream.Write(report, 0, 65);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            WaitFor(() => Get("lb_verson").Text == "Boot Version:1.4");
            ((Button)Get("DownLoad")).PerformClick();
            WaitFor(() => messages.Count == 1);
            Assert.Equal(message, messages[0]);
            // After the failure, the button's caption must be back to Update.
            Assert.Equal("Update", Get("DownLoad").Text);
        }

        private Control Get(string name)
        {
            return form.Controls[name];
        }

        private byte[] ConvertToBin(string hex)
        {
            // ConvertToBin is private, so it is invoked by reflection with the hex text as its
            // only argument.
            MethodInfo convert = typeof(FormLoader).GetMethod("ConvertToBin", BindingFlags.NonPublic | BindingFlags.Instance);
            return (byte[])convert.Invoke(form, new object[] { hex });
        }

        // rom.hex's data bytes at their offsets from 0x08004000, in an image of 0xFF.
        private static byte[] RomImage(int length)
        {
            byte[] image = new byte[length];
            for (int i = 0; i < length; i++) image[i] = 0xFF;
            // rom.hex is read from the form's assembly resources, not from disk.
            Stream rom = typeof(FormLoader).Assembly.GetManifestResourceStream("usb_loader_host.rom.hex");
            foreach (string line in new StreamReader(rom).ReadToEnd().Split('\n'))
            {
                // Only Intel HEX data records (type 00) are placed. Characters 1-2 hold the byte
                // count, 3-6 the address and from 9 the data; the checksum is never read.
                // Subtracting 0x4000 from the 16-bit address treats every record as lying in the
                // 0x0800 upper segment.
                if (line.Length < 9 || line.Substring(7, 2) != "00") continue;
                int offset = Convert.ToInt32(line.Substring(3, 4), 16) - 0x4000;
                for (int i = 0; i < Convert.ToInt32(line.Substring(1, 2), 16); i++)
                {
                    image[offset + i] = Convert.ToByte(line.Substring(9 + 2 * i, 2), 16);
                }
            }
            return image;
        }

        private void Plug(params string[] arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChargerBootLoader.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", arguments));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            charger = Process.Start(start);
            charger.StandardOutput.ReadLine();
        }

        private void Unplug()
        {
            if (charger == null) return;
            charger.Kill();
            // Waiting for exit frees the port before a later Plug binds it again.
            charger.WaitForExit();
            charger = null;
        }

        private void CloseMessageBoxes(object sender, EventArgs e)
        {
            // Every open form other than the tested one is taken for a message box. The list is
            // copied first because closing a box changes OpenForms.
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                if (box == form) continue;
                // The box's text is read from its private msgbox_text field.
                messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        }

        private static void Pump(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents lets the port watcher, the box closer and the form's handlers run on
                // this thread.
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Checking once more after the loop turns a timeout into a failed assertion.
            Assert.True(condition());
        }
    }
}
