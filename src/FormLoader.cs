/*
 * Loads a firmware image from an embedded Intel HEX resource into a flat byte buffer and sends it
 * to a USB HID device through a timer-driven request and acknowledge exchange. UsbHidPort learns
 * of plug and unplug events through the window message loop, and the data handler copies each
 * 65-byte report into inPacket and raises dataReceived. Both timer1, which runs the update, and
 * timer2, which probes the boot version, consume that flag. An update run goes through a device
 * information request, a start request carrying image length and checksum, 2048-byte blocks that
 * each open with a block-start request and are sent in 63-byte slices, a result query and an
 * execute command. ConvertToBin must have filled BinBuffer and max_add before the Update button
 * starts timer1.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;


using UsbLibrary;

namespace usb_loader_host
{
    public partial class FormLoader : Form
    {
        /// <summary>
        /// Port filtered by the vendor and product IDs set in the constructor; SpecifiedDevice is
        /// the matching device every send helper writes to.
        /// </summary>
        private UsbHidPort usb;
        /// <summary>
        /// Set only by ConvertToBin after a successful parse; it gates both the Update click and
        /// UFirmware.
        /// </summary>
        private bool FileLoaded  = false;
        /// <summary>
        /// True between the specified-device arrival and removal events; while it is false, any HID
        /// arrival starts a new device search.
        /// </summary>
        private bool DeviceFounded = false;
        /// <summary>
        /// Raised by the data handler and cleared by whichever timer tick consumes inPacket, so
        /// timer1 and timer2 share the same received report.
        /// </summary>
        private bool dataReceived = false;
        /// <summary>
        /// Tick counter for timer2: it counts up to 100, sends the info request at 100, then stays
        /// at 200 while the reply is awaited.
        /// </summary>
        private int getinfo = 0;
        /// <summary>
        /// Flat image whose index 0 is flash address 0x08004000; ConvertToBin replaces this array
        /// with a 512 KiB one.
        /// </summary>
        private byte[] BinBuffer = new byte[65536];
        /// <summary>
        /// Byte 0 is always written as 0 and byte 1 carries the command code (0 info, 1 start, 2
        /// block start, 3 data, 4 result, 5 execute).
        /// </summary>
        private byte[] outPacket = new byte[65];
        private byte[] inPacket = new byte[65];
        private byte[] head = new byte[3];
        private byte[] loadHead = new byte[3];
        /// <summary>
        /// Image length in bytes, rounded up by ConvertToBin to whole 2048-byte blocks; it bounds
        /// the checksum, the progress bar and the end of sending.
        /// </summary>
        private int max_add = 0;
        /// <summary>
        /// Index of the next image byte to send; outVectorCode advances it by one per byte copied.
        /// </summary>
        private int addSend = 0;
        /// <summary>
        /// Warm-up counter for timer1: ticks below 200 only wait, then it is pinned at 300 so the
        /// warm-up does not repeat until UFirmware resets it.
        /// </summary>
        private int start_update = 0;
        /// <summary>
        /// Reports received since the last reset; the warm-up uses it to decide whether to send an
        /// extra info probe.
        /// </summary>
        private int packet_counter=0;
        /// <summary>
        /// 32-bit sum of the image bytes, wrapping on overflow.
        /// </summary>
        private uint checkSum = 0;
        /// <summary>
        /// Request kinds; each value equals the command byte that outPacket[1] carries for that
        /// request.
        /// </summary>
        enum REQENUM
        {
            get_information = 0,
            start_updata = 1,
            start_vector = 2,
            send_code = 3,
            get_result = 4,
            execute_application = 5

        };
        /// <summary>
        /// Request the pending acknowledge belongs to; checkAck chooses its validation from this.
        /// </summary>
        private REQENUM request = REQENUM.get_information;
        /// <summary>
        /// Stage of the update run; checkAck moves it forward when an acknowledge passes.
        /// </summary>
        enum UPDATAENUM
        {
            get_device_infomation = 0,
            start_updata = 1,
            send_code = 2,
            check_result = 3,
            finsh = 4
        };
        private UPDATAENUM updataStep = UPDATAENUM.get_device_infomation;
        /// <summary>
        /// Set by checkResultACK: 1 when byte 1 is wrong, 2 when byte 2 is wrong; when both are
        /// wrong, 2 is kept.
        /// </summary>
        private int err_type=0;
        /// <summary>
        /// While true, timer1 only looks for a reply or counts toward the timeout instead of
        /// sending.
        /// </summary>
        private bool waitAck = false;
        /// <summary>
        /// Ticks spent waiting for the current acknowledge; 20 ticks at the 12 ms interval is about
        /// 240 ms.
        /// </summary>
        private int timerCounter = 0;
        /// <summary>
        /// True once the device has acknowledged the current block start, so outCodeDate sends data
        /// slices instead of another block start.
        /// </summary>
        private bool vectorStart = false;
        /// <summary>
        /// Image offset of the current block, sent in the block-start request; it becomes addSend
        /// after each full block.
        /// </summary>
        private int vector = 0;
        /// <summary>
        /// Block length announced in each block-start request, always 2048.
        /// </summary>
        private int vectorBytes = 0;
        private int vectorBytesSended = 0;
        /// <summary>
        /// Idle ticks left after a finished block before the next block start.
        /// </summary>
        private int vectorDelay = 0;
        private StringBuilder BinText = new StringBuilder();

        /// <summary>
        /// Uppercase hex digits indexed by nibble value.
        /// </summary>
        private char[] hexchar ={ '0', '1', '2', '3', '4', '5', '6', '7',
                                 '8', '9', 'A', 'B', 'C', 'D', 'E', 'F',
        };
        /// <summary>
        /// Wires the HID port to the form's handlers; the port only sees device notifications once
        /// OnHandleCreated registers the window handle and WndProc forwards messages.
        /// </summary>
        public FormLoader()
        {
            InitializeComponent();
            usb = new UsbHidPort();
            usb.ProductId = 0x5750;
            usb.VendorId = 0x0483;
            usb.OnSpecifiedDeviceArrived += new EventHandler(usbOnSpecifiedDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(usbOnSpecifiedDeviceRemoved);
            usb.OnDeviceArrived += new EventHandler(usbOnDeviceArrived);
            usb.OnDeviceRemoved += new EventHandler(usbOnDeviceRemoved);
            usb.OnDataRecieved += new DataRecievedEventHandler(usbOnDataRecieved);
            usb.OnDataSend += new EventHandler(usbOnDataSend);
            this.SuspendLayout();
        }

        /// <summary>
        /// XORs the first 64 bytes of each 128-byte block with the 64 bytes after them, over the
        /// first 59392 bytes (464 blocks). The second half stays unchanged, so a second call
        /// restores the data. For example, 0x12 at i and 0x34 at i+64 give 0x26 at i.
        /// </summary>
        private void Encryption()
        {
            for (int i = 0;i<59392;i+=128 )
            {
                for (int j = 0; j < 64; j++)
                {
                    BinBuffer[i + j] ^= BinBuffer[i + j+64];
                }
            }
        }
        // REGISTER FOR WINDOWSMESSAGE THE USB-INTERFACE NEEDS
        protected override void OnHandleCreated(EventArgs e)
        {
            // The port needs the window handle to receive device-change messages, and the handle
            // exists only from this point on.
            usb.RegisterHandle(Handle);
            base.OnHandleCreated(e);
        }

        // FILTER WINDOWS-MESSAGES (WE WANT TO KNOW, IF A USB-DEVICE WAS PLUGGED IN OR REMOVED)
        protected override void WndProc(ref Message m)
        {
            // Each message is handled normally first, then passed to the port so it can react to
            // device plug and unplug messages.
            base.WndProc(ref m);
            usb.ParseMessages(m.Msg, m.WParam);
        }


        private void usbOnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            // The port may raise this off the UI thread; Invoke re-enters this method on the UI
            // thread, where the else branch runs. Exceptions from the marshalled call are only
            // written to the console.
            if (InvokeRequired)
            {
                try
                {
                    DataRecievedEventHandler tr = new DataRecievedEventHandler(usbOnDataRecieved);
                    object[] param = { sender, args };
                    Invoke(tr, param);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
            else
            {
                packet_counter++;
                // Copies all 65 bytes into inPacket, the buffer every check routine reads.
                for (int i = 0; i < 65; i++)
                {
                    inPacket[i] = args.data[i];
                }
                PacketCounter.Text = "Receive:" + packet_counter.ToString();
                dataReceived = true;
            }
        }

        private void usbOnDeviceArrived(object sender, EventArgs e)
        {
            // Any HID arrival while the charger is not yet known triggers a search for the
            // configured vendor and product pair.
            if (!DeviceFounded)
            {
                textBox1.Text = "Found a Device";
                usbSendConnectData();
            }
        }

        private void usbOnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler tr = new EventHandler(usbOnSpecifiedDeviceRemoved);
                object[] param = { sender, e };
                this.Invoke(tr, param);
            }
            else
            {
                // Clears the device state and stops the boot-version probe; timer1 is not stopped
                // here, but its send helpers detect a missing device.
                textBox1.Text = "My device was removed";
                DeviceFounded = false;
                lb_verson.Text = "";
                timer2.Enabled = false;
            }
        }

        private void usbOnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            // Marks the device present and restarts the timer2 probe from zero: about 100 ticks of
            // waiting, then an info request.
            textBox1.Text = "My Charger was found";
            DeviceFounded = true;
            timer2.Enabled = true;
            timer2.Start();
            getinfo = 0;
        }

        private void usbOnDeviceRemoved(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                EventHandler tr = new EventHandler(usbOnDeviceRemoved);
                object[] param = { sender, e };
                this.Invoke(tr, param);
            }
            else
            {
                textBox1.Text = "Device was removed";
            }
        }

        private void usbOnDataSend(object sender, EventArgs e)
        {
            textBox1.Text = "Charger Ready";
        }

        /// <summary>
        /// Parses the embedded application image (assembly name plus ".rom.hex") into BinBuffer and
        /// enables Update. The Shown event also calls it, so an image is ready at startup. Buttons
        /// are enabled even when parsing fails, but the Update click still requires FileLoaded.
        /// </summary>
        private void loadApp()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            String resourceName = assembly.GetName().Name + ".rom.hex";
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            using (StreamReader reader = new StreamReader(stream))
            {
                BinBuffer = ConvertToBin(reader.ReadToEnd());
            }
            btn_boot.Enabled = true;
            btn_app.Enabled = false;
            DownLoad.Enabled = true;
        }
        private void btn_app_Click(object sender, EventArgs e)
        {
            loadApp();
        }

        /// <summary>
        /// Re-applies the IDs and asks the port to look for a matching device; any exception is
        /// shown in a message box.
        /// </summary>
        private void usbSendConnectData()
        {
            if (!DeviceFounded)
            {
                try
                {
                    usb.ProductId = 0x5750;
                    usb.VendorId  = 0x0483;
                    usb.CheckDevicePresent();
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Starts an update run: sends a fixed command packet, resets the stage, block and timeout
        /// state to the beginning and enables timer1, which does the rest. Without a device it
        /// starts a device search instead.
        /// </summary>
        private void UFirmware()
        {
            if (!DeviceFounded)
            {
                MessageBox.Show("Not Found a Device！");
                 usbSendConnectData();
                return;
            }
            if (FileLoaded)
            {
                outPacket[0] = 0;
                outPacket[1] = 15;
                outPacket[2] = 3;
                outPacket[3] = 0x88;
                outPacket[4] = 0;
                outPacket[5] = 0x88;
                outPacket[6] = 255;
                outPacket[7] = 255;
                usb.SpecifiedDevice.SendData(outPacket);
                
                // With start_update at 0, timer1 begins with its warm-up wait before the first
                // info request.
                start_update = 0;
                addSend = 0;
                progressBar1.Value = 0;
                updataStep = UPDATAENUM.get_device_infomation;
                request = REQENUM.get_information;
                waitAck = false;
                timerCounter = 0;
                vectorStart = false;
                vectorBytesSended = 0;
                vector = 0;
                timer1.Enabled = true;
                DownLoad.Text = "Wait...";
               
                // Drops any report already received so it is not taken as the first acknowledge.
                dataReceived = false;
                return;
            }
            MessageBox.Show("File not Load");
        }

        private void DownLoad_Click(object sender, EventArgs e)
        {
            // Clicks are ignored while an update run is active.
            if (timer1.Enabled) return;
            if (FileLoaded)
            {
                UFirmware();
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The sequence does not advance until a device with 65-byte output reports is open;
            // any pending data is dropped.
            if (HIDDevice.OutputLength != 65)
            {
                dataReceived = false;
                return;
            }
           // For the first 199 ticks the run only waits. At tick 100, unless exactly one report
           // has arrived since the last reset, an info request is sent as a probe and the count is
           // cleared.
           if (++start_update < 200)
            {
                if ((start_update == 100)&&(packet_counter != 1))
                {
                    
                    outGetDviceInfomation();
                    packet_counter = 0;
                }
                return;
            }
           
            // Pinned above 200 so the warm-up branch stays skipped for the rest of the run.
            start_update = 300;
            if(waitAck)
            {
                if (dataReceived)
                {
                    dataReceived = false;
                    timerCounter = 0;
                    // On success checkAck also advances updataStep or sets vectorStart. Control
                    // then falls through to the dispatch below, so the next request goes out in
                    // this same tick.
                    bool ackFailed = !checkAck();
                    waitAck = false;
                    if (ackFailed)
                    {
                        DownLoad.Text = "Update";
                        timer1.Enabled = false;
                        if (request == REQENUM.get_information)
                            MessageBox.Show("boot version err");
                        else if (request == REQENUM.start_updata)
                            MessageBox.Show("start updata err2");
                        else if (request == REQENUM.start_vector)
                            MessageBox.Show("start vector err2");
                        else if (request == REQENUM.get_result)
                            MessageBox.Show("get result err2-" + err_type.ToString());
                        timerCounter = 0;
                        return;
                    }
                }else
                {
                    // After 20 ticks without data, the info request only clears waitAck, so the
                    // dispatch resends it on the next tick with no retry limit. Any other request
                    // ends the run.
                    if (++timerCounter >= 20)
                    {
                        timerCounter = 0;
                        if (request == REQENUM.get_information)
                        {
                            waitAck = false;
                            return;
                        }
                        DownLoad.Text = "Update";
                        timer1.Enabled = false;
                        if (request == REQENUM.get_information)
                            MessageBox.Show("boot version err");
                        else if (request == REQENUM.start_updata)
                            MessageBox.Show("start updata err1");
                        else if (request == REQENUM.start_vector)
                            MessageBox.Show("start vector err1");
                        else if (request == REQENUM.get_result)
                            MessageBox.Show("get result err1");
                    }
                    return;
               }
            }
            
            // Dispatch by stage: each send sets waitAck and request so the following ticks wait
            // for the matching reply.
            if (updataStep == UPDATAENUM.get_device_infomation)
            {
               
                outGetDviceInfomation();
                waitAck = true;
                timerCounter = 0;
                request = REQENUM.get_information;
            }
            else if (updataStep == UPDATAENUM.start_updata)
            {
              
                outStartSignal();
                waitAck = true;
                timerCounter = 0;
                request = REQENUM.start_updata;
            }
            else if(updataStep == UPDATAENUM.send_code)
            {
                // Sends one block start or data slice per tick; once the whole image has gone out,
                // the result query follows.
                if (outCodeDate())
                {
                  
                    outCheckResult();
                    waitAck = true;
                    timerCounter = 0;
                    request = REQENUM.get_result;
                    updataStep = UPDATAENUM.check_result;
                }
            }else if(updataStep == UPDATAENUM.check_result)
            {
                // Reached on the tick the result acknowledge passes: tells the device to execute
                // and ends the run.
                outExecutApp();
                vectorStart = false;
                timer1.Enabled = false;
                FileLoaded = true;
                btn_app.Enabled = true;
                btn_boot.Enabled = true;
                DownLoad.Text = "Update";
                MessageBox.Show("Upgrade Complete");
                updataStep = UPDATAENUM.finsh;
            }
        }
        /// <summary>
        /// Command 4 asks the device for its result; checkResultACK checks the reply.
        /// </summary>
        private void outCheckResult()
        {
            outPacket[0] = 0;
            outPacket[1] = 4;
            for (int i = 2; i < 65; i++)
            {
                outPacket[i] = 0;
            }
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                DownLoad.Text = "Update";
                timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
        }
        /// <summary>
        /// Command 0 requests device information; a missing device also stops the timer2 probe.
        /// </summary>
        private void outGetDviceInfomation()
        {
            outPacket[0] = 0;
            outPacket[1] = 0;
            for(int i=2;i<65;i++)
            {
                outPacket[i] = 0;
            }
            
            if (usb.SpecifiedDevice != null) 
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                DownLoad.Text = "Update";
                timer1.Enabled = false;
                timer2.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
        }

        /// <summary>
        /// Command 1 sends the image length in bytes 2 to 5 and the checksum in bytes 6 to 9, both
        /// big-endian. For example, max_add 6144 = 0x00001800 gives bytes 00 00 18 00.
        /// </summary>
        private void outStartSignal()
        {
            checkSum = 0;
            // The sum also covers the 0xFF fill between the end of the data and max_add, because
            // ConvertToBin prefills the buffer.
            for (int i = 0; i < max_add; i++)
            {
                checkSum += BinBuffer[i];
            }
            
            outPacket[0] = 0;
            outPacket[1] = 1;
            outPacket[2] = (byte)((max_add >> 24) & 0xff);
            outPacket[3] = (byte)((max_add >> 16) & 0xff);
            outPacket[4] = (byte)((max_add >> 8) & 0xff);
            outPacket[5] = (byte)((max_add >> 0) & 0xff);
            outPacket[6] = (byte)((checkSum >> 24) & 0xff);
            outPacket[7] = (byte)((checkSum >> 16) & 0xff);
            outPacket[8] = (byte)((checkSum >>  8) & 0xff);
            outPacket[9] = (byte)((checkSum) & 0xff);
            
            for(int i=10;i<65;i++)
            {
                outPacket[i] = 0;
            }
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                DownLoad.Text = "Update";
                timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
        }
        /// <summary>
        /// Command 5 tells the device to run its application; no reply is awaited.
        /// </summary>
        private void outExecutApp()
        {
            outPacket[0] = 0;
            outPacket[1] = 5;
            for(int i=2;i<65;i++)
            {
                outPacket[i] = 0;
            }
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                DownLoad.Text = "Update";
                timer1.Enabled = false;
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
        }

        /// <summary>
        /// Validates the reply for the pending request and advances state: an info ack moves to
        /// start_updata, a start ack to send_code, a block ack sets vectorStart. A result ack
        /// leaves the stage at check_result, which was set when the query was sent. Other request
        /// kinds return false.
        /// </summary>
        private bool checkAck()
        {
            bool ret = false;
            if(request == REQENUM.get_information)
            {
                if (checkDeviceInformationACK())
                {
                    updataStep = UPDATAENUM.start_updata;
                    ret = true;
                }
                else
                    ret = false;
            }
            else if(request == REQENUM.start_updata)
            {
                if (checkStartAck())
                {
                    updataStep = UPDATAENUM.send_code;
                    ret = true;
                }
                else
                    ret = false;
            }
            else if(request == REQENUM.start_vector)
            {
                if (checkVectorACK())
                {
                    ret = true;
                    vectorStart = true;
                    vectorBytesSended = 0;
                }
            }else if(request == REQENUM.get_result)
            {
                if (checkResultACK())
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// The result reply passes only if byte 1 echoes command 4 and byte 2 is 1.
        /// </summary>
        private bool checkResultACK()
        {
            int err = 0;
            err_type = 0;
            if (inPacket[1] != 0x04)
            {
                err++;
                err_type = 1;
            }
            if(inPacket[2] != 0x01)
            {
                err++;
                err_type = 2;
            }
            if (err == 0) return true;
            else return false;
        }
        /// <summary>
        /// Accepts the reply only if byte 2 is 0x0E and bytes 3, 4 and 5 are all 0x55.
        /// </summary>
        private bool checkDeviceInformationACK()
        {
            int err = 0;
            if(inPacket[1] != 0)
            {
                err++;
            }
            if (inPacket[2] != 0x0E)
            {
                err++;
                return false;
            }
            else
            {
                // 0x0E is 14, so the label reads "Boot Version:1.4" (14 / 10 = 1, 14 % 10 = 4).
                lb_verson.Text = "Boot Version:" + (inPacket[2]/10).ToString() +"." + (inPacket[2]%10).ToString();
            }
            if((inPacket[3] == 0x55)&&(inPacket[4] == 0x55)&&(inPacket[5] == 0x55))
            {
                return true;
            }
            else 
                return false;
            
        }

        /// <summary>
        /// The start request is acknowledged by an exact echo of all 65 bytes, so outPacket must
        /// not change between sending and checking.
        /// </summary>
        private bool checkStartAck()
        {
            int err = 0;
            for (int i = 0; i < 65; i++)
            {
                if (inPacket[i] != outPacket[i])
                {
                    err++;
                }
            }
            if (err == 0) return true;
            else return false;
        }
        /// <summary>
        /// A block-start reply must echo the first 8 request bytes (command, block offset, length)
        /// and carry 1 in byte 8.
        /// </summary>
        private bool checkVectorACK()
        {
            int err = 0;
            
            for(int i=0;i<8;i++)
            {
                if(inPacket[i]!= outPacket[i])
                {
                    err++;
                }
            }
            if(inPacket[8] != 0x01)
            {
                err++;
            }
            if(err == 0) return true;
            else return false;
        }
        /// <summary>
        /// Without an acknowledged block start, sends one for vector and waits. With one, sends the
        /// next 63-byte slice, and after a full block idles 5 ticks before clearing vectorStart.
        /// Progress is recomputed on every call, e.g. addSend 3072 of max_add 6144 gives 50.
        /// </summary>
        private bool outCodeDate()
        {
            
            if(!vectorStart)
            {
               
                outVectorStart();
                waitAck = true;
                timerCounter = 0;
                request = REQENUM.start_vector;
               
            }else
            {
                if (vectorDelay == 0)
                {
                    if (outVectorCode())
                    {
                        vector = addSend;
                        vectorBytesSended = 0;
                        vectorDelay = 5;
                    }
                }
                else
                {
                    if (vectorDelay > 0) vectorDelay--;
                    // Clearing vectorStart makes the next call send the block start for the new
                    // vector.
                    if (vectorDelay == 0) vectorStart = false;
                }
            }
            int prs = addSend * 100 / max_add;
            if (prs > 100) prs = 100;
            progressBar1.Value = prs;

            // max_add is a multiple of 2048 and blocks are 2048 bytes, so addSend reaches max_add
            // exactly at a block end.
            if (addSend >= max_add)
            {
                vector = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Command 2 announces a block at offset vector; its length 2048 goes big-endian into bytes
        /// 6 and 7 as 0x08 0x00.
        /// </summary>
        private void outVectorStart()
        {
            vectorBytes = 2048;
            outPacket[0] = 0;
            outPacket[1] = 2;
            outPacket[2] = (byte)((vector >> 24) & 0xff);
            outPacket[3] = (byte)((vector >> 16) & 0xff);
            outPacket[4] = (byte)((vector >> 8) & 0xff);
            outPacket[5] = (byte)((vector >> 0) & 0xff);
            outPacket[6] = (byte)(vectorBytes >> 8);
            outPacket[7] = (byte)(vectorBytes & 0xff);
            for (int i = 8; i < 65; i++)
            {
                outPacket[i] = 0;
            }
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
        }

        /// <summary>
        /// Command 3 fills payload bytes 2 to 64 from BinBuffer at addSend and zeroes the rest. A
        /// 2048-byte block takes 33 packets: 32 full ones (2016 bytes) and a last one with 32 bytes
        /// and 31 zeros. Returns true once the block is complete.
        /// </summary>
        private bool outVectorCode()
        {
            outPacket[0] = 0;
            outPacket[1] = 3;
            for (int i = 0; i < 63; i++)
            {
                if (vectorBytesSended < vectorBytes)
                {
                    outPacket[i + 2] = BinBuffer[addSend];
                    vectorBytesSended++;
                    addSend++;
                }
                else
                    outPacket[i + 2] = 0;
                    
            }
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(outPacket);
            }
            else
            {
                MessageBox.Show("Sorry but your device is not present. Plug it in!! ");
            }
            return vectorBytesSended == vectorBytes;
        }
      
        /// <summary>
        /// Parses Intel HEX text into a 512 KiB image prefilled with 0xFF, indexed from address
        /// 0x08004000, and sets max_add and FileLoaded. On any error it shows a message, clears
        /// FileLoaded and returns the buffer as filled so far.
        /// </summary>
        private byte[] ConvertToBin(string HexFile)
        {
            int len = 0;
            string line = null;
            char chr = ' ';
            int hexptr = 0;
            int binptr = 0;
            int baseAdd = 0;
            int type,add=0;
            byte[] tmp = new byte[512 * 1024];
            max_add = 0;
            for (int i = 0; i < 512 * 1024; i++) tmp[i] = 0xff;
            // The text must begin with a record mark.
            chr = HexFile[hexptr];
            if (chr != ':')
            {
                MessageBox.Show("Err hex");
                FileLoaded = false;
                return tmp;
            }
            // At each ':' the parser reads length, 16-bit address and type. hexptr++ then steps
            // one character at a time past anything that is not ':', such as leftover checksum
            // digits and line breaks.
            while (true)
            {
               
                if (hexptr >= HexFile.Length) break;
                if (HexFile[hexptr] == ':')
                {
                    hexptr++;
                   
                    line = HexFile.Substring(hexptr, 2);
                    len = int.Parse(line, System.Globalization.NumberStyles.HexNumber);
                    hexptr += 2;
                    line = HexFile.Substring(hexptr, 4);
                    add = int.Parse(line, System.Globalization.NumberStyles.HexNumber);
                    hexptr += 4;
                    line = HexFile.Substring(hexptr, 2);
                    type = int.Parse(line,System.Globalization.NumberStyles.HexNumber);
                    hexptr += 2;
                    // Type 4 (extended linear address) supplies the upper 16 bits:
                    // ":020000040800F2" sets baseAdd to 0x08000000.
                    if(type == 4)
                    {
                        line = HexFile.Substring(hexptr, 4);
                        baseAdd = int.Parse(line, System.Globalization.NumberStyles.HexNumber);
                        baseAdd <<= 16;
                        hexptr += 4;
                    }
                    else if (type == 0)
                    {
                        // Type 0 data goes to tmp[baseAdd + add - 0x08004000]; with base
                        // 0x08000000 and record address 0x4000, the first byte lands at index 0.
                        // Other record types, such as end of file, are skipped.
                        for (int i = 0; i < len; i++)
                        {
                            line = HexFile.Substring(hexptr, 2);
                            hexptr += 2;
                            if (baseAdd + add < 0x08004000)
                            {
                            MessageBox.Show("Not STM32 Hex File");
                            FileLoaded = false;
                            return tmp;
                            } 
                            tmp[baseAdd + add-0x08004000] = (byte)int.Parse(line, System.Globalization.NumberStyles.HexNumber);
                            add++;
                        }

                        // The record checksum is skipped without being verified.
                        line = HexFile.Substring(hexptr, 2);
                        hexptr += 2;
                        // End offset of this record; max_add keeps the highest one seen.
                        binptr = baseAdd + add - 0x08004000;
                        if (max_add < binptr) max_add = binptr;
                        
                    }
                   
                }
                hexptr++;
            }
            // Rounds up to whole 2048-byte blocks: 5000 becomes 5000 + (2048 - 904) = 6144, and an
            // exact multiple such as 4096 still grows by a full block to 6144.
            max_add += 2048 - (max_add % 2048);
            lb_verson.Text = "file length:" + max_add.ToString();
            // The limit 64*123*64 is 503808 bytes, which is 246 blocks of 2048.
            if (max_add > (64 * 123 * 64))
            {
                MessageBox.Show("hex length Err!");
                FileLoaded = false;
                return tmp;
            }
            add = 0;
            FileLoaded = true;
            return tmp;
        }
        /// <summary>
        /// Returns a byte as two uppercase hex digits, e.g. 0x3C gives "3C".
        /// </summary>
        private string ConvertToHex(byte data)
        {
            char lo, hi;
            string str = null;
            hi = hexchar[(data >> 4) & 0x0f];
            lo = hexchar[data & 0x0f];
            str = str + hi;
            str = str + lo;
            return str;
        }

     

        private void FormLoader_MouseUp(object sender, MouseEventArgs e)
        {
            
            
        }

        /// <summary>
        /// Same flow as loadApp but with the ".loader.hex" resource, and the two load buttons swap
        /// their enabled state.
        /// </summary>
        private void btn_boot_Click(object sender, EventArgs e)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            String resourceName = assembly.GetName().Name + ".loader.hex";
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            using (StreamReader reader = new StreamReader(stream))
            {
                BinBuffer = ConvertToBin(reader.ReadToEnd());
            }
            btn_boot.Enabled = false;
            btn_app.Enabled = true;
            DownLoad.Enabled = true;
        }

        /// <summary>
        /// Boot-version probe running every 5 ms while the device is present: it waits 100 ticks,
        /// sends one info request and parks getinfo at 200, and a valid reply stops the timer. A
        /// report that arrives before the request resets the counter and stops the probe, while an
        /// invalid reply leaves the timer running without resending.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            if (dataReceived)
            {
                dataReceived = false;
                // A valid reply replaces this raw number with the formatted version; after an
                // invalid reply the number stays.
                lb_verson.Text= inPacket[2].ToString();
                if (getinfo < 100)
                {
                    timer2.Enabled = false;
                    getinfo = 0;
                    lb_verson.Text = "";

                }
                else
                {
                    if(checkDeviceInformationACK())
                    {
                        timer2.Enabled = false;
                    }
                }
            }
            if (getinfo < 100)
                getinfo++;
            else if(getinfo == 100)
            {
                outGetDviceInfomation();
                getinfo = 200;
            }
        }

        /// <summary>
        /// Loads the application image as soon as the form is first shown.
        /// </summary>
        private void FormLoader_Shown(object sender, EventArgs e)
        {
            loadApp();
        }
    }
}
