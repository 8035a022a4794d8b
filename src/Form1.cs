/*
 * Updates the firmware of two chips that sit behind an I2C multiplexer, through a CP2112
 * HID-to-SMBus bridge driven from a WinForms window. Picking images, reading versions and dumping
 * flash run on the UI thread. button_updateFW_Click starts Rtd2188FwUpdate on a worker thread,
 * which calls Rtd2188Update once for each chosen image and posts control changes back through
 * Invoke. Each update splits the image into 64 KiB parts, enters ISP mode, erases and programs the
 * banks, writes a 0x55AA flag at 0x7000 and resets the chip, checking each step with the chip's
 * CRC against the local CRC8. Every flow opens and closes the shared static connectedDevice
 * itself, and all chip-level steps are built from two-byte register writes and AddressRead.
 */
using SLAB_HID_TO_SMBUS;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RTD2188_UPDATER
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Worker thread that runs Rtd2188FwUpdate. A new one is created for each click on Update,
        /// and Form1_FormClosing aborts it if it is still alive.
        /// </summary>
        Thread newth;

        const ushort vid = 0x10C4;      /* Vendor ID used in Silicon Labs CP2112 */
        const ushort pid = 0xEA90;      /* Product ID used in Silicon Labs CP2112 */
        /// <summary>
        /// Value that Rtd2188EraseBank expects back from Rtd2188CheckCRC over a whole freshly
        /// erased 64 KiB bank. crc_sector plays the same role for one 4 KiB sector in
        /// Rtd2188EraseSector.
        /// </summary>
        const byte crc_block = 0xDE;
        const byte crc_sector = 0x09;
        /// <summary>
        /// Bus addresses of the target chip and of the multiplexer. A two-byte write of 4,4 or 5,5
        /// to mux_i2c picks which of the two chips answers at rtd2188_i2c.
        /// </summary>
        const byte rtd2188_i2c = 0x94;
        const byte mux_i2c = 0xE0;

        /// <summary>
        /// Holds one register byte plus 60 data bytes. The two flash-write methods declare local
        /// buffers of this same 61-byte shape, and 61 is also the buffer size passed to every
        /// GetReadResponse call.
        /// </summary>
        byte[] i2c_buff = new byte[61];

        /// <summary>
        /// Static, so every flow in the form shares it. read_version, button_dumpFw1_Click and
        /// openCp2112Device each open it anew; Form1_FormClosing and button_updateFW_Click close
        /// it.
        /// </summary>
        static IntPtr connectedDevice;		/* A pointer to the device to connect to */

        /// <summary>
        /// Full paths of the chosen images, where string.Empty means none chosen. Rtd2188FwUpdate
        /// skips an empty path, and each select handler disables Update only when both paths are
        /// empty.
        /// </summary>
        string fw_image1_path = string.Empty;
        string fw_image2_path = string.Empty;

        /// <summary>
        /// Rtd2188FwUpdate holds this lock for the whole update, so a second worker thread would
        /// wait instead of driving the bus at the same time.
        /// </summary>
        public static object lockIniDevice = new object();

        /// <summary>
        /// One slice of flash. LoadImageFile makes 64 KiB parts whose PartEndAddress is the last
        /// byte that is not 0xFF and whose crc covers PartStartAddress through PartEndAddress.
        /// button_dumpFw1_Click makes 512-byte parts and leaves crc at 0.
        /// </summary>
        public class FILEPARTINFO
        {
            public UInt32 PartStartAddress = 0;
            public UInt32 PartEndAddress = 0;
            public UInt32 PartSize = 0;
            public byte crc = 0;
            public Byte[] PartData = null;
        };

        /// <summary>
        /// Seconds elapsed in the current update. Rtd2188FwUpdate sets it to zero and timer1_Tick
        /// adds one on each tick.
        /// </summary>
        int fwUpdateTime = 0;
        /// <summary>
        /// Versions last decoded by read_version, with the high byte in bits 15 to 8.
        /// </summary>
        ushort fw_ver1 = 0;
        ushort fw_ver2 = 0;

        /// <summary>
        /// Page counters for progress. LoadImageFile sets totalProgPage to the file length over 256
        /// and percentPerPage to that over 100, and Rtd2188WriteBlockDateToFlash adds one to
        /// curProgPage per 256-byte page. A 512 KiB file gives 2048 pages and 20 pages per percent,
        /// and any file under 25600 bytes gives 0 pages per percent.
        /// </summary>
        UInt16 totalProgPage = 0;
        UInt16 curProgPage = 0;
        UInt16 percentPerPage = 0;

        /// <summary>
        /// Returns another running process with the same name whose main module has the same file
        /// path as this one, or null when there is none. Comparing Ids keeps the current process
        /// itself out of the result.
        /// </summary>
        public static System.Diagnostics.Process PriorProcess()
        {
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                if ((p.Id != curr.Id) && (p.MainModule.FileName == curr.MainModule.FileName))
                    return p;
            }
            return null;
        }

        static string GetAssemblyVer()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }

        public Form1()
        {
            InitializeComponent();
            label_toolVer.Text = "Tool Ver: " + GetAssemblyVer();
        }

        /// <summary>
        /// Bitwise CRC-8 with polynomial 0x07, initial value 0, bits taken most significant first
        /// and no final XOR. Each step shifts crc left and XORs in 0x07 when the old top bit was
        /// set. It then XORs 0x07 again when the data bit is set, which is the same as XORing once
        /// when the top bit and the data bit differ. A length of zero returns 0. Example: the
        /// single byte 0x01 leaves crc at 0 for seven bits, then the last bit XORs in 0x07, so the
        /// result is 0x07.
        /// </summary>
        static byte CRC8(byte[] buffer, UInt32 len)
        {
            byte crc8 = 0x00;
            UInt32 length = len;
            if (buffer.Length < len)
                len = (UInt32)buffer.Length;
            if (length <= 0)
                return crc8;
            int k = 0;
            while (length-- != 0)
            {
                for (int i = 0x80; i != 0; i /= 2)
                {
                    if ((crc8 & 0x80) != 0)
                    {
                        // Multiplying a byte by 2 in a compound assignment truncates to 8 bits, so
                        // this is a left shift that drops bit 7.
                        crc8 *= 2;
                        crc8 ^= 0x07;
                    }
                    else
                    {
                        crc8 *= 2;
                    }

                    if ((buffer[k] & i) != 0)
                        crc8 ^= 0x07;
                }
                k++;
            }
            return crc8;
        }

        //------------------------------
        //--- RTD2188 functions
        //------------------------------
        bool Rtd2188EnterIsp(bool isFw1)
        {
            // Switches the multiplexer to chip 1 (4,4) or chip 2 (5,5), sets bit 7 of register
            // 0x6F, and then polls that bit every 2 ms, up to 10 times. Returns true at once if
            // the first read already shows bit 7 set. Returns false if the register write fails,
            // if the bit never sets, or if the bridge is not open. Rtd2188Update tries it a second
            // time before giving up.
            if(isOpen())
            {
                if(isFw1)
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 4, 4 }, 2);
                else
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 5, 5 }, 2);
                // Waits 10 ms after switching the multiplexer and before addressing the chip.
                Thread.Sleep(10);

                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, 0x80 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    var bSucc = false;
                    var v1 = AddressRead(rtd2188_i2c, new byte[] {0x6F}, 1);
                    if ((v1[0] & 0x80) != 0x80) //Waiting ISP stable.
                    {
                        int tct = 10;
                        do
                        {
                            Thread.Sleep(2);
                            var v2 = AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1);
                            if ((v2[0] & 0x80) == 0x80)
                            {
                               bSucc = true;
                               break;
                            }
                        } while (--tct > 0);
                        if (!bSucc)
                        {
                            Console.WriteLine("<WARN> failed");
                        }
                        return bSucc;
                    }
                    return true;
                }
                Console.WriteLine("<WARN> Send cmd failed");
            }
            else
            {
                Console.WriteLine("<WARN> device hasn't opened");
            }
            return false;
        }

        bool Rtd2188Reset()
        {
            // Read-modify-write of register 0xEE that sets bit 1 and keeps the other bits, so a
            // read of 0x04 writes back 0x06. Returns false when the bridge is closed or the write
            // fails. Rtd2188Update and the dump call it as the last chip step before closing the
            // bridge.
            if (isOpen())
            {
                
                var v = AddressRead(rtd2188_i2c, new byte[] { 0xEE }, 1);

                v[0] = (byte)(v[0] | 0x02);

                if(CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xEE, v[0] }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    Thread.Sleep(10); //Nessesary delay.
                    Console.WriteLine("<INFO> reset device");
                    return true;
                }
                Console.WriteLine("<WARN> device hasn't reset");
            }
            return false;
        }

        /// <summary>
        /// Writes a fixed register sequence. A write to 0xF4 followed by one to 0xF5 selects an
        /// index and then sets its value. A write to 0xF4 followed by a read of 0xF5 reads that
        /// index, and the values read here are dropped. No write result is checked, so the method
        /// returns true whenever the bridge is open.
        /// </summary>
        bool Rtd2188SetDefaultValue()
        {
            if(isOpen())
            {
                Console.WriteLine("<INFO> config default.");

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x00 }, 2);
              
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x00 }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x0F }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x00 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1E, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1F, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x20, 0x1C }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2C, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2D, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2E, 0x1C }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1B, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1C, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1D, 0x1C }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x62, 0x06 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x63, 0x50 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6A, 0x03 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6B, 0x0B }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6C, 0x00 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xED, 0x84 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xEE, 0x04 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xE9, 0x81 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x06 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0xA0 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x74 }, 2);


                Console.WriteLine("<INFO> config default is done.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs two flash commands through the chip's command registers. The first is 0x9F,
        /// triggered by 0x46 then 0x47 in 0x60, with three result bytes read from 0x67 to 0x69 into
        /// id[0..2]. The second is 0xAB with a zero three-byte address in 0x64 to 0x66, triggered
        /// by 0x5A then 0x5B, with one byte read from 0x67 into id[3]. Rtd2188Update only logs the
        /// four bytes.
        /// </summary>
        byte[] Rtd2188DetectFlashType()
        {
            byte[] id = new byte[4];
            Console.WriteLine("<INFO> detect flash");
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x46 }, 2);   //.Include Manufacturer ID
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x9f }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x47 }, 2);

            var v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            // Bit 0 of 0x60 stays set while a command runs. The poll stops after at most 20 reads
            // 1 ms apart, and the reads that follow happen either way. The erase and write-protect
            // methods use the same poll shape.
            if ((v[0] & 0x01) != 0)
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if((v[0]&0x01)==0)
                    {
                        break;
                    }
                } while (--tct > 0);
            }

            v = AddressRead(rtd2188_i2c, new byte[] { 0x67 }, 1);
            id[0] = v[0];
            v = AddressRead(rtd2188_i2c, new byte[] { 0x68 }, 1);
            id[1] = v[0];
            v = AddressRead(rtd2188_i2c, new byte[] { 0x69 }, 1);
            id[2] = v[0];

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x5A }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0xAB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, 0x00 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, 0x00 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, 0x00 }, 2);
            

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x5B }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((v[0] & 0x01) != 0)
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((v[0] & 0x01) == 0)
                    {
                        break;
                    }
                } while (--tct > 0);
            }
            v = AddressRead(rtd2188_i2c, new byte[] { 0x67 }, 1);
            id[3] = v[0];
            Console.WriteLine("<INFO> detect flash is done");
            return id;
        }

        /// <summary>
        /// Runs the index/value sequence through 0xF4 and 0xF5 that the inline notes describe for
        /// IO4, IO5, IO7 and IO8, then waits 5 ms. No write result is checked, and the method
        /// returns true.
        /// </summary>
        bool Rtd2188ConfigureGPIO()
        {
            Console.WriteLine("<INFO> config GPIO.");
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
            var v = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x00 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x00 }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x0F }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x06 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x10 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x16 }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);

            // Index 0x16 is still selected by the write above, so this value goes to index 0x16.
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x10 }, 2);//Change IO4,IO5 as GPIO, OD_LTTL, Non-Inverse

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x16 }, 2);
            // The new value is built from v as it was read before the 0x10 write: the low nibble
            // is cleared and bit 0 is set. A read of 0x5A therefore gives 0x51.
            v[0] = (byte)(v[0] & 0xF0);
            v[0] = (byte)(v[0] | 0x01);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, v[0] }, 2);   //IO4 OFF

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);   //Config IO8
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0xFE }, 2);   //IO7 :GPIO, OD-LTTL, IO8:GPIO, PP-TTL

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x06 }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);   //IO7 device ON

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x06 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x01 }, 2);
            
            Console.WriteLine("<INFO> config GPIO is done.");
            Thread.Sleep(5);
            return true;
        }
         
        /// <summary>
        /// Runs two flash commands with the same trigger pair used elsewhere, 0x68 then 0x69 in
        /// 0x60. The first is command 0x01 with one data byte in 0x64, then command 0x31 with 0x00.
        /// disabled set to true sends 0x00 as that first data byte, and false sends 0xFF.
        /// Rtd2188Update calls it with true before erasing and with false after the boot flag is
        /// written. It returns true.
        /// </summary>
        bool Rtd2188ControlSoftwareWP(bool disabled)
        {
            byte bpControl = 0xFF;
            if(disabled)
            {
                bpControl = 0x00;
            }
            Console.WriteLine("<INFO> SW-WP config:{0}.",disabled);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x68 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x01 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, bpControl }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x69 }, 2);
            var v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((v[0] & 0x01) != 0)
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((v[0] & 0x01) == 0)
                    {
                        break;
                    }
                } while (--tct > 0);
            }

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x68 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x31 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, 0x00 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x69 }, 2);
            v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((v[0] & 0x01) != 0)
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((v[0] & 0x01) == 0)
                    {
                        break;
                    }
                } while (--tct > 0);
            }

            Console.WriteLine("<INFO> SW-WP config is done.");
            Thread.Sleep(2);
            return true;
        }

        /// <summary>
        /// Has the chip compute a CRC over flash from start to end, both inclusive. It loads the
        /// low 24 bits of start into 0x64 to 0x66 and of end into 0x72 to 0x74, sets bit 2 of 0x6F,
        /// and polls until that bit clears (at most 20 reads 1 ms apart). It then returns register
        /// 0x75. Example: start 0x017000 is sent as 0x01, 0x70, 0x00.
        /// </summary>
        byte Rtd2188CheckCRC(UInt32 start, UInt32 end)
        {
            byte startMSB = (byte)((start & 0xFF0000) >> 16);
            byte startIS  = (byte)((start & 0x00FF00) >> 8);
            byte startLS  = (byte)((start & 0x0000FF));

            byte endMSB = (byte)((end & 0xFF0000) >> 16);
            byte endIS = (byte)((end & 0x00FF00) >> 8);
            byte endLS = (byte)((end & 0x0000FF));

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startMSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startIS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startLS }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x72, endMSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x73, endIS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x74, endLS }, 2);

            var v = AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1);
            // Clearing and then setting bit 2 forces bit 2 on and keeps every other bit as read.
            v[0] &= 0xFB;
            v[0] |= 0x04;

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, v[0] }, 2);

            v = AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1);
            if ((v[0] & 0x04) != 0)
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1);
                    if ((v[0] & 0x04) == 0)
                    {
                        break;
                    }
                } while (--tct > 0);
            }

            v = AddressRead(rtd2188_i2c, new byte[] { 0x75 }, 1);
            return v[0];
        }

        /// <summary>
        /// Erases one 64 KiB bank. The address is bankId:00:00, and command 0xD8 is triggered by
        /// 0xB8 then 0xB9 in 0x60, after which bit 0 of 0x60 is polled. Success means the chip's
        /// CRC over the whole bank equals crc_block. Example: bank 2 is checked from 0x20000
        /// through 0x2FFFF.
        /// </summary>
        bool Rtd2188EraseBank(byte bankId)
        {
            UInt32 start = (UInt32)bankId << 16;
            UInt32 end = start | 0x0FFFF;

            byte MSB = bankId;
            byte IS = 0;
            byte LS = 0;
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, MSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, IS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, LS }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xB8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0xd8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb9 }, 2);

            var v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((v[0] & 0x01) != 0) 
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((v[0] & 0x01) == 0)
                    {
                        break;
                    }
                } while(--tct > 0);
                // If the poll ran out, waits another 10 ms before asking for the CRC.
                if(tct == 0)
                {
                    Thread.Sleep(10);        
                }
                
            }
            var hwCrc8 = Rtd2188CheckCRC(start, end);
            if(hwCrc8 != crc_block)
            {
                Console.WriteLine("<FAIL> Wrong CRC{0}:{1}.", hwCrc8,crc_block);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as Rtd2188EraseBank, using command 0x20 on one 4 KiB sector. The sector number
        /// fills the top nibble of the middle address byte. Example: bank 1, sector 3 gives address
        /// 0x013000, and CRC range 0x13000 through 0x13FFF is compared with crc_sector. sectorId
        /// must be 0 to 15 for IS and start to name the same sector.
        /// </summary>
        bool Rtd2188EraseSector(byte bankId ,byte sectorId)
        {
            byte MSB = bankId;
            byte IS = (byte)(sectorId << 4);
            byte LS = 0;

            UInt32 start = ((UInt32)bankId << 16) | ((UInt32)sectorId << 12);
            UInt32 end = start | 0x0FFF;

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, MSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, IS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, LS }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x20 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb9 }, 2);

            var v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((v[0] & 0x01) != 0) 
            {
                int tct = 20;
                do
                {
                    Thread.Sleep(1);
                    v = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((v[0] & 0x01) == 0)
                    {
                       break;
                    }
                } while(--tct > 0);
            }

            var hwCrc8 = Rtd2188CheckCRC(start, end);
            if (hwCrc8 != crc_sector)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads start minus 1 as the address, sets 0x6A to 0x03, and reads data register 0x70
        /// twice. The first one-byte result is dropped and the second read is returned. Example:
        /// start 0x200 loads 0x00, 0x01, 0xFF. AddressRead caps the count at 512, which is exactly
        /// the chunk size the dump asks for.
        /// </summary>
        byte[] Rtd2188ReadDateFromFlash(UInt32 start, UInt16 numBytesToRead)
        {
            start -= 1;
            byte startMSB = (byte)((start & 0xFF0000) >> 16);
            byte startIS = (byte)((start & 0x00FF00) >> 8);
            byte startLS = (byte)((start & 0x0000FF));

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startMSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startIS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startLS }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6A, 0x03 }, 2);

            AddressRead(rtd2188_i2c, new byte[] { 0x70 }, 1);//Save as previous Read data.
            return AddressRead(rtd2188_i2c, new byte[] { 0x70 }, numBytesToRead);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="start"></param>
        /// <param name="data"></param>
        /// <param name="numBytesToWrite"> 1 ~ 256 .</param>
        /// <returns></returns>
        bool Rtd2188WriteDateToFlash(UInt32 start, Byte[] data, int numBytesToWrite)
        {
            // Counts outside 1 to 256 return false before anything is sent, and the count is then
            // lowered to data.Length when data is shorter. 0x71 gets the count minus 1, so 256 is
            // sent as 0xFF and the 2-byte boot flag as 0x01.
            if (numBytesToWrite > 256 || numBytesToWrite < 1) return false;
            if (data.Length < numBytesToWrite) numBytesToWrite = data.Length;

            byte startMSB = (byte)((start & 0xFF0000) >> 16);
            byte startIS = (byte)((start & 0x00FF00) >> 8);
            byte startLS = (byte)((start & 0x0000FF));

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6D, 0x02 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x71, (byte)(numBytesToWrite - 1) }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startMSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startIS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startLS }, 2);

            // Local buffer: byte 0 holds data register 0x70 and bytes 1 to 60 carry data, so a
            // full request is 61 bytes.
            byte[] i2c_buff = new byte[61];
            // Polls bit 4 of 0x6F up to 5 more times, 1 ms apart, and waits 10 ms extra if it
            // never clears. The write goes ahead either way.
            if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x10) != 0) //Check FIFO empty
            {
                int tct = 5;
                do
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x10) == 0)
                    {
                        break;
                    }
                } while (--tct > 0);
                if (tct == 0)
                {
                    Thread.Sleep(10);
                }                
            }

            Thread.Sleep(5);

            int k = 0;
            // The loop walks all data.Length bytes, filling i2c_buff from index 1 and sending it
            // each time 60 bytes have gathered. k then restarts at 0 for the next chunk.
            for(int i = 0; i < data.Length ;i++)
            {            
                i2c_buff[k+1] = data[i];
                k++;
                if (k == 60)
                {
                    k = 0;
                    i2c_buff[0] = 0x70;
                    if ( CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, i2c_buff, 61) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                    {
                        // After each send, asks the bridge for the transfer status up to 5 times
                        // and stops as soon as it reports complete or idle. Any other state, or a
                        // failed status call, uses up one try.
                        int tct = 5;
                        do
                        {
                            if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS) //start check transfer status
                            {
                                byte detailedStatus = 0;
                                byte transferStatus = 0;
                                ushort numRetries = 0;
                                ushort bytesRead = 0;
                                if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref  transferStatus, ref detailedStatus, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                {
                                    if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE)
                                        break;
                                    else if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                        break;
                                }
                                else
                                {
                                    Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                                    Thread.Sleep(1);
                                }
                            }
                            else
                            {
                                Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                                Thread.Sleep(1);
                            }
                        } while (--tct > 0);

                        if(tct == 0)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        Console.WriteLine("<FAIL> HidSmbus_WriteRequest@Rtd2188WriteDateToFlash");
                        return false;
                    }
                }
            }

            //Last part.
            if (k > 0)
            {
                // k holds the leftover count, and adding 1 for the register byte gives the request
                // length. For the 2-byte boot flag this sends 0x70, 0x55, 0xAA as one 3-byte
                // request.
                i2c_buff[0] = 0x70;
                k++;
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, i2c_buff, (byte)k) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    int tct = 5;
                    do
                    {
                        if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS) //start check transfer status
                        {
                            byte detailedStatus = 0;
                            byte transferStatus = 0;
                            ushort numRetries = 0;
                            ushort bytesRead = 0;
                            if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref  transferStatus, ref detailedStatus, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE)
                                    break;
                                else if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                    break;
                            }
                            else
                            {
                                Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                            }
                        }
                        else
                        {
                            Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                        }
                    } while (--tct > 0);
                    if(tct == 0)
                    {
                        Thread.Sleep(1);
                    }
                }
                else
                {
                    Console.WriteLine("<FAIL> HidSmbus_WriteRequest@Rtd2188WriteDateToFlash");
                    return false;
                }                
            }


            // Writing 0xB2 into 0x6F ends the write, and bit 5 of 0x6F is then polled up to 5
            // times. This is the only poll in the method whose timeout returns false.
            if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, 0xB2 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x20) != 0) //Check FIFO empty
                {
                    int tct = 5;
                    do
                    {
                        Thread.Sleep(1);
                        if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x20) == 0)
                        {
                            break;
                        }
                    } while (--tct > 0);
                    if (tct == 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Programs stepCnt full 256-byte pages from data, starting at start, then compares the
        /// chip's CRC over start..end with crc. Rtd2188Update passes PartEndAddress minus
        /// PartStartAddress as the count, so the checked range ends exactly at PartEndAddress, the
        /// same range LoadImageFile gave to CRC8. Example: a part whose last non-0xFF byte is at
        /// 0x1FF programs two pages and checks 0x0000 to 0x01FF.
        /// </summary>
        bool Rtd2188WriteBlockDateToFlash(UInt32 start, Byte[] data,UInt32 numBytesToWrite,byte crc)
        {
            byte startMSB = (byte)((start & 0xFF0000) >> 16);
            byte startIS = (byte)((start & 0x00FF00) >> 8);
            byte startLS = (byte)((start & 0x0000FF));

            byte hwCrc8;

            UInt32 dataCnt = 0;
            // The count is the last offset, so start plus the count is the address of the last
            // byte, which is the inclusive end Rtd2188CheckCRC expects.
            UInt32 end = start + numBytesToWrite;
            
            // The count is the last offset, so the page that holds it is counted too. A count
            // of 0x1FF gives 2 pages, and 0x100 gives 2 as well.
            UInt16 stepCnt = (UInt16)(numBytesToWrite / 256 + 1);

            UInt16 prog;

            byte[] i2c_buff = new byte[61];

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6D, 0x02 }, 2);
            // 0x71 set to 0xFF means 256 bytes per page, the same count-minus-one form
            // Rtd2188WriteDateToFlash uses.
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x71, 0xFF }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startMSB }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startIS }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startLS }, 2);

            for (prog = 0; prog < stepCnt; prog++)
            {
                // From the second page on, only the high and middle address bytes are rewritten,
                // with the middle byte set to the page number. The low byte keeps the value loaded
                // before the loop, so for start 0x20000 page 3 targets 0x020300. A 64 KiB part
                // needs at most 256 pages, so prog fits in the byte.
                if(prog!=0)
                {
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startMSB }, 2);
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, (byte)prog }, 2);
                }

                // Before each page, waits for bit 0 of 0x6F to clear: at most 5 reads 1 ms apart,
                // plus 10 ms if it is still set.
                if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x01) != 0)
                {
                    int tct = 5;
                    do
                    {
                        Thread.Sleep(1);
                        if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x01) == 0)
                        {
                            break;
                        }
                    } while (--tct > 0);
                    if (tct == 0)
                    {
                        Thread.Sleep(10);        
                    }
                }

                Thread.Sleep(5);


                int i, k = 0;
                // Every page sends a full 256 bytes from data whatever the count, so data must
                // hold at least stepCnt x 256 bytes. A 65536-byte PartData always does. 256 = 4 x
                // 60 + 16, so each page ends with a 17-byte request.
                for (i = 0; i < 256; i++)
                {
                    i2c_buff[k + 1] = data[dataCnt];
                    k++;
                    dataCnt++;
                    if (k == 60)
                    {
                        k = 0;
                        i2c_buff[0] = 0x70;
                        if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, i2c_buff, 61) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                        {
                            int tct = 5;
                            do
                            {
                                if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS) //start check transfer status
                                {
                                    byte detailedStatus = 0;
                                    byte transferStatus = 0;
                                    ushort numRetries = 0;
                                    ushort bytesRead = 0;
                                    if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref transferStatus, ref detailedStatus, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                    {
                                        if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE)
                                            break;
                                        else if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                            break;  
                                    }
                                    else
                                        Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteBlockDateToFlash");
                                }
                                else
                                {
                                    Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteBlockDateToFlash");
                                    Thread.Sleep(1);
                                }
                            } while (--tct > 0);
                            if (tct == 0)
                            {
                                Thread.Sleep(1);
                            }
                        }
                        else
                        {
                            // If a chunk send fails, waits 5 ms and resends the same 61 bytes
                            // once. A second failure returns false for the whole block.
                            Thread.Sleep(5);
                            if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, i2c_buff, 61) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                Console.WriteLine("<FAIL> HidSmbus_WriteRequest2@Rtd2188WriteBlockDateToFlash.");
                                return false;
                            }
                        }
                    }
                }

                //Last part.
                if (k > 0)
                {
                    i2c_buff[0] = 0x70;
                    k++;
                    if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, i2c_buff, (byte)k) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                    {
                        int tct = 5;
                        do
                        {
                            if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS) //start check transfer status
                            {
                                byte detailedStatus = 0;
                                byte transferStatus = 0;
                                ushort numRetries = 0;
                                ushort bytesRead = 0;
                                if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref  transferStatus, ref detailedStatus, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                {
                                    if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE)
                                        break;
                                    else if (transferStatus == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                        break;
                                }
                                else
                                {
                                    Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                                    Thread.Sleep(1);
                                }
                            }
                            else
                            {
                                Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                                Thread.Sleep(1);
                            }
                        } while (--tct > 0);
                        if (tct == 0)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                // Writing 0xB2 to 0x6F ends each page, and bit 5 is then polled. Here a timeout
                // only logs a warning and waits 10 ms, whereas Rtd2188WriteDateToFlash returns
                // false in the same case.
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, 0xB2 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x20) != 0) //Check FIFO empty
                    {
                        int tct = 5;
                        do
                        {
                            Thread.Sleep(1);
                            if ((AddressRead(rtd2188_i2c, new byte[] { 0x6F }, 1)[0] & 0x20) == 0)
                            {
                                break;
                            }
                        } while(--tct > 0);
                        if(tct == 0)
                        {
                            Console.WriteLine("<WARN> TIMEOUT:EMPTY@Rtd2188WriteDateToFlash");
                            Thread.Sleep(10);        
                        }
                    }
                }
                // Counts pages across every part of one update. Only LoadImageFile sets it back to
                // zero.
                curProgPage++;
            }
            // The CRC covers only start to end, so the 0xFF padding programmed past PartEndAddress
            // in the last page is not part of the check.
            hwCrc8 = Rtd2188CheckCRC(start, end);

            if(hwCrc8 != crc)
            {
                Console.WriteLine("<ERR> start={0:X}, end={1:X}, CRC not matched, crc_sw={2:X2}, crc_hw={3:X2}.", start, end, crc,hwCrc8);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads bytes2read bytes, capped at 512, from the register in req of the device at
        /// slaveAddress. It loops on GetReadResponse until the count is reached, placing each
        /// report's bytes after the previous ones. The index check drops bytes past the count. A
        /// failed response or an exception ends the read and still returns the array, with unread
        /// bytes left at 0, so a failed read looks like zero data.
        /// </summary>
        byte[] AddressRead(byte slaveAddress, byte [] req, ushort bytes2read)
        {
            if (bytes2read > 512)
                bytes2read = 512;
            byte rsp = 0;
            byte[] buff = new byte[61];
            var data = new byte[bytes2read];
            try
            {
                // Requests bytes2read bytes using a one-byte register address taken from req, then
                // forces the bridge to send them. Every SMBus config here turns automatic read
                // responses off, so GetReadResponse gets data only after this force.
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, slaveAddress, bytes2read, 0x01, req);
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, bytes2read);

                ushort bytes_read = 0;
                while (bytes_read < bytes2read)
                {
                    byte read = 0;
                    // Each report holds at most 61 bytes, so a 512-byte read takes at least nine
                    // passes of this loop.
                    if (CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref read) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                        break;
                    for (int i = 0; i < read; i++)
                    {
                        int idx = bytes_read + i;
                        if (0 <= idx && idx < bytes2read) //Index validate .
                        {
                            data[idx] = buff[i];
                        }
                    }
                    bytes_read += read;
                }
            }
            catch
            {

            }
            return data;
        }

        private bool isOpen()
        {
            // True only when the query succeeds and reports 1. A handle that was never opened or
            // is already closed gives false, which makes Rtd2188EnterIsp, Rtd2188Reset and
            // Rtd2188SetDefaultValue return false early.
            int isOpen = 0;
            return CP2112_DLL.HidSmbus_IsOpened(connectedDevice, ref isOpen) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS && isOpen == 1;
        }
        //--------------------------------------
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Aborts the worker if it is still running, then closes the bridge handle.
            if (newth != null)
            {
                if (newth.IsAlive)
                {
                    newth.Abort();
                    newth = null;
                }
            }
            if (connectedDevice != null)
            {
                CP2112_DLL.HidSmbus_Close(connectedDevice);
            }
        }

        private void button_readFw_Click(object sender, EventArgs e)
        {
            // Hides the result label and update time left from a previous update before the read.
            label_done.Visible = false;
            label_updateTime.Visible = false;
            read_version();
        }

        /// <summary>
        /// Reads both chips' versions in one session. Mux 4,4 selects chip 1 and 5,5 selects chip
        /// 2, as in Rtd2188EnterIsp. For each chip, the high byte comes from index 0x04 and the low
        /// byte from index 0x07 through 0xF4/0xF5. Bytes 0x01 and 0x23 show as "123", because "X"
        /// drops leading zeros. Each chip starts from 0, and a read that returns other than one byte
        /// leaves that half of version at 0.
        /// </summary>
        private void read_version()
        {
            UInt32 counter = 0;
            ushort version = 0;

            // Exactly one bridge must be present. With none or several, both labels go back to NA
            // and the method stops before anything is opened.
            CP2112_DLL.HidSmbus_GetNumDevices(ref counter, vid, pid);
            if (counter < 1)
            {
                MessageBox.Show("No devices Connected");
                label_ver1.Text = "NA";
                label_ver2.Text = "NA";
                return;
            }
            else if (counter > 1) //more than one device connected
            {
                MessageBox.Show("More than one device connected. Abort");
                label_ver1.Text = "NA";
                label_ver2.Text = "NA";
                return;
            }

            try
            {
                byte bytesRead = 0;
                byte rsp = 0;

                byte[] buff = new byte[61];

                CP2112_DLL.HidSmbus_Open(ref connectedDevice, 0, vid, pid);
                // 400 kHz, 10 ms write and read timeouts and 2 retries, in the library's parameter
                // order; the update path uses 480 kHz.
                CP2112_DLL.HidSmbus_SetSmbusConfig(connectedDevice, 400000, 0x02, 0, 10, 10, 0, 0x02);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 0x04, 0x04 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, 0x81 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0x6F });

                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x00 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x03 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });

                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x04 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);

                // bytesRead is overwritten by every GetReadResponse, so this test covers only the
                // read of index 0x04.
                if (bytesRead == 1)
                    version = (ushort)(buff[0] << 8);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x07 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);
                if (bytesRead == 1)
                    version |= buff[0];

                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xEE });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);
                // Reads 0xEE and then writes 0x46 to it, twice for chip 1 and once for chip 2.
                // Rtd2188Reset works on the same register.
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xEE, 0x46 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xEE, 0x46 }, 2);

                label_ver1.Text = version.ToString("X");
                fw_ver1 = version;  //save FW Ver to global variable

                version = 0;
                // Same sequence for chip 2. version is cleared first, so a failed read cannot
                // carry over chip 1's bytes.
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 0x05, 0x05 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6F, 0x81 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0x6F });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x9F }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x00 }, 2);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x03 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x04 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);
                if (bytesRead == 1)
                    version = (ushort)(buff[0] << 8);

                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x07 }, 2);
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xF5 });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);
                if (bytesRead == 1)
                    version |= buff[0];

                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 0x01, 0x01, new byte[] { 0xEE });
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 0x01);
                CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref rsp, buff, 61, ref bytesRead);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xEE, 0x46 }, 2);

                label_ver2.Text = version.ToString("X");
                fw_ver2 = version;  //save FW Ver to global variable

                // On an exception the bridge is not closed here. Instead the form shows a message
                // and closes, which runs Form1_FormClosing and its close of the handle.
                CP2112_DLL.HidSmbus_Close(connectedDevice);
            }
            catch (Exception)
            {
                MessageBox.Show("Connecting fail, Exception!");
                Close();
            }
        }

        /// <summary>
        /// Splits the image into 64 KiB parts at 0x00000, 0x10000 and so on. Each part is
        /// pre-filled with 0xFF, so bytes past the file's end read as 0xFF. A part that fills all
        /// 65536 bytes, and the last part where the file ends, gets PartEndAddress set to its last
        /// byte that is not 0xFF (0 when there is none), and crc set to CRC8 over bytes 0..e.
        /// </summary>
        List<FILEPARTINFO> LoadImageFile(string image)
        {
            FILEPARTINFO fwPart;
            List<FILEPARTINFO> fwParts = new List<FILEPARTINFO>();

            FileStream fs = new FileStream(image, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);

            int fileLen = (int)fs.Length;

            // Example: a 512 KiB file gives totalProgPage 2048 and percentPerPage 20.
            totalProgPage = (UInt16)(fileLen / 256);
            curProgPage = 0;
            percentPerPage = (UInt16)(totalProgPage / 100);

            Byte[] arrBuf = br.ReadBytes(fileLen);
            fs.Close();
            int offset = 0;
            //Start collect.
            fwPart = new FILEPARTINFO();
            fwPart.PartStartAddress = 0x00000;
            fwPart.PartEndAddress = 0x00000;
            fwPart.PartSize = 65536;
            fwPart.PartData = new byte[65536];
            for (int k = 0; k < 65536; k++)
            {
                fwPart.PartData[k] = 0xFF;
            }
            fwParts.Add(fwPart);
            offset = 0x00000000;
            // Copies the file byte by byte into the newest part, with offset as the position
            // inside it. Example: a 100000-byte file fills part 0 at i = 65535. That part is
            // closed and part 1 starts at 0x10000, takes the other 34464 bytes, and is closed at i
            // = 99999.
            for (int i = 0; i < fileLen; i++)
            {
                fwParts[fwParts.Count - 1].PartData[offset] = arrBuf[i];
                offset++;
                // A file of exactly 65536 bytes meets both tests at the same byte, so no empty
                // extra part is added. An empty file skips the loop and returns one part with end
                // 0 and crc 0.
                if (offset == 65536 || i == fileLen - 1) //End file.16*4096
                {
                    // Scans down from the top of the part for the last byte that is not 0xFF. e is
                    // that offset within the part, and stops at 0.
                    UInt32 e = 65535;
                    for (; e > 0; e--)
                    {
                        if (fwParts[fwParts.Count - 1].PartData[e] != 0xff)
                        {
                            break;
                        }
                    }
                    fwParts[fwParts.Count - 1].PartEndAddress = fwParts[fwParts.Count - 1].PartStartAddress + e;
                    // Passes e + 1 bytes, so offsets 0 to e inclusive. A part that is all 0xFF
                    // still puts one byte, at offset 0, into its CRC.
                    fwParts[fwParts.Count - 1].crc = CRC8(fwParts[fwParts.Count - 1].PartData, e + 1);

                    if (i != fileLen - 1)
                    {
                        fwPart = new FILEPARTINFO();
                        // Parts after the first keep PartSize at 0. Their PartEndAddress is set
                        // when each part is closed.
                        fwPart.PartStartAddress = fwParts[fwParts.Count - 1].PartStartAddress + 65536;
                        fwPart.PartData = new byte[65536];
                        for (int k = 0; k < 65536; k++)
                        {
                            fwPart.PartData[k] = 0xFF;
                        }
                        fwParts.Add(fwPart);
                        offset = 0;
                    }
                }
            }

            return fwParts;
        }

        /// <summary>
        /// Checks the chosen file for the tag bytes 0x55, 0xAA at offset 28672, the address where
        /// Rtd2188Update writes the boot flag. It reads the version from the tag's bytes 5 (high)
        /// and 6 (low). On success it stores the path and enables Update. On cancel it clears this
        /// path and disables Update only if no FW2 path remains.
        /// </summary>
        private void button_selectFw1_Click(object sender, EventArgs e)
        {
            label_done.Visible = false;
            progressBar1.Visible = false;
            label_updateTime.Visible = false;
            progressBar1.Value = 0;
            using (var opDlg = new OpenFileDialog())
            {
                opDlg.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
                opDlg.FilterIndex = 1;
                opDlg.Title = "Open RTD2188 Image File";
                opDlg.RestoreDirectory = true;
                int tagOffset = 28*1024;
              
                if (opDlg.ShowDialog() == DialogResult.OK)
                {
                    using (Stream imageFsRead = opDlg.OpenFile())
                    {
                        BinaryReader imageByteRead = new BinaryReader(imageFsRead);

                        byte[] arrBuf_read = imageByteRead.ReadBytes((int)imageFsRead.Length);

                        bool badTag = false;
                        // Files shorter than 28679 bytes fail the length test, and because ||
                        // short-circuits, the tag bytes are never indexed.
                        if (arrBuf_read.Length < tagOffset + 7 || (arrBuf_read[tagOffset] != 0x55 || arrBuf_read[tagOffset + 1] != 0xAA))
                        {
                            System.Console.WriteLine("<ERR> Wrong TAG.");
                            badTag = true;
                            fw_image1_path = string.Empty;
                        }

                        if (badTag == true)
                        {
                            label_FwImageName1.Text = "N/A";
                            MessageBox.Show("This is invalided FW image.", "WARNING");
                        }
                        else
                        {
                            // Example: bytes 0x10 and 0x05 at offsets 5 and 6 give 0x1005, shown
                            // as 1005.
                            ushort fwVer = (ushort)(arrBuf_read[tagOffset + 5] << 8);
                            fwVer |= arrBuf_read[tagOffset + 6];
                            label_FwImageName1.Text = Path.GetFileName(opDlg.FileName);
                            label_FwImageName1.Text += string.Format(" (FW Ver: {0})", fwVer.ToString("X"));
                            fw_image1_path = opDlg.FileName;

                            button_updateFW.Enabled = true;
                            label_msg.Text = "WARNING: DON'T take off power or disconnected with host during FW update.";
                        }
                    }
                }
                else
                {
                    label_FwImageName1.Text = "N/A";
                    fw_image1_path = string.Empty;

                    if(fw_image2_path == string.Empty)
                    {
                        button_updateFW.Enabled = false;
                        label_msg.Text = string.Empty;
                    }
                }

            }
        }

        /// <summary>
        /// Same steps as button_selectFw1_Click for the second image, updating fw_image2_path and
        /// label_FwImageName2 and checking fw_image1_path on cancel.
        /// </summary>
        private void button_selectFw2_Click(object sender, EventArgs e)
        {
            label_done.Visible = false;
            progressBar1.Visible = false;
            label_updateTime.Visible = false;
            progressBar1.Value = 0;
            using (var opDlg = new OpenFileDialog())
            {
                opDlg.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
                opDlg.FilterIndex = 1;
                opDlg.Title = "Open RTD2188 Image File";
                opDlg.RestoreDirectory = true;
                int addressOfTag = 28 * 1024;

                if (opDlg.ShowDialog() == DialogResult.OK)
                {
                    using (Stream imageFsRead = opDlg.OpenFile())
                    {
                        BinaryReader imageByteRead = new BinaryReader(imageFsRead);

                        byte[] arrBuf_read = imageByteRead.ReadBytes((int)imageFsRead.Length);

                        bool badTag = false;
                        if (arrBuf_read.Length < addressOfTag + 7 || (arrBuf_read[addressOfTag] != 0x55 || arrBuf_read[addressOfTag + 1] != 0xAA))
                        {
                            System.Console.WriteLine("<ERR> Wrong Tag.");
                            badTag = true;
                            fw_image2_path = string.Empty;
                        }

                        if (badTag == true)
                        {
                            label_FwImageName2.Text = "N/A";
                            MessageBox.Show("This is invalided FW image.", "WARNING");
                        }
                        else
                        {
                            ushort fwVer = (ushort)(arrBuf_read[addressOfTag + 5] << 8);
                            fwVer |= arrBuf_read[addressOfTag + 6];

                            label_FwImageName2.Text = Path.GetFileName(opDlg.FileName);
                            label_FwImageName2.Text += string.Format(" (FW Ver: {0})",fwVer.ToString("X"));
                            fw_image2_path = opDlg.FileName;

                            button_updateFW.Enabled = true;
                            label_msg.Text = "WARNING: DON'T take off power or disconnected with host during FW update.";

                        }
                    }

                }
                else
                {
                    label_FwImageName2.Text = "N/A";
                    fw_image2_path = string.Empty;

                    if (fw_image1_path == string.Empty)
                    {
                        button_updateFW.Enabled = false;
                        label_msg.Text = string.Empty;
                    }
                }

            }
        }

        /// <summary>
        /// Reads 512 KiB from flash in 1024 reads of 512 bytes and writes them to the chosen file
        /// in order. An empty FileName, as on cancel, skips everything. Rtd2188EnterIsp is always
        /// called with true, so the multiplexer is set to 4,4.
        /// </summary>
        private void button_dumpFw1_Click(object sender, EventArgs e)
        {
            SaveFileDialog dg = new SaveFileDialog();
            dg.OverwritePrompt = true;
            dg.Filter = "BIN file|*.bin";
            dg.Title = "Save BIN File";
            dg.ShowDialog();

            if (dg.FileName != "")
            {           
                uint deviceCounter = 0;
                CP2112_DLL.HidSmbus_GetNumDevices(ref deviceCounter, vid, pid);
                if (deviceCounter < 1)
                {
                    MessageBox.Show("No devices Connected");
                    label_ver1.Text = "NA";
                    label_ver2.Text = "NA";
                    return;
                }
                else if (deviceCounter > 1) //more than one device connected
                {
                    MessageBox.Show("More than one device connected. Abort");
                    label_ver1.Text = "NA";
                    label_ver2.Text = "NA";
                    return;
                }

                CP2112_DLL.HidSmbus_GetNumDevices(ref deviceCounter, vid, pid);

                CP2112_DLL.HidSmbus_Open(ref connectedDevice, 0, vid, pid);
                // 480 kHz with 10 ms timeouts and 2 retries, where openCp2112Device uses 20 ms
                // timeouts and 3 retries.
                CP2112_DLL.HidSmbus_SetSmbusConfig(connectedDevice, 480000, 0x02, 0, 10, 10, 0, 0x02);
                uint fwSize = 512 * 1024;
                List<FILEPARTINFO> fileParts = new List<FILEPARTINFO>();
                Rtd2188EnterIsp(true);
                for (uint k = 0; k < fwSize; k += 512)
                {
                    var part = new FILEPARTINFO();
                    part.PartStartAddress = k;
                    part.PartEndAddress = k + 512 - 1;
                    part.PartSize = 512;
                    part.PartData = Rtd2188ReadDateFromFlash(k, 512);
                    fileParts.Add(part);
                }
                Rtd2188Reset();
                CP2112_DLL.HidSmbus_Close(connectedDevice);

                // AddressRead always returns an array of the requested length, here 512, so every
                // part writes a full 512 bytes.
                Stream imageFsWrite = dg.OpenFile();
                BinaryWriter imageByteWrite = new BinaryWriter(imageFsWrite);
                for (int i = 0; i < fileParts.Count; i++)
                {
                    for(int j =0;j < 512;j++)
                    {
                        imageByteWrite.Write(fileParts[i].PartData[j]);
                    }
                }
                imageFsWrite.Close();
            }
        }

        /// <summary>
        /// Returns a Program status code. No bridge or a failed count query gives the no-device
        /// code; several bridges, a failed open and a failed config each have their own code. Only
        /// the success code leaves the handle open. A handle still open from before is closed
        /// first, and the config is 480 kHz, 20 ms write and read timeouts, 3 retries.
        /// </summary>
        int openCp2112Device()
        {
            uint connectedDeviceNum = 0;
            if (CP2112_DLL.HidSmbus_GetNumDevices(ref connectedDeviceNum, vid, pid) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                if (connectedDeviceNum < 1)
                {
                    return Program.PROG_ST_CP2112_NO_DEV;
                }
                if (connectedDeviceNum > 1)
                {
                    return Program.PROG_ST_CP2112_MULT_DEV;
                }
            }
            else
            {
                Console.WriteLine("<FAIL> cann't get device counnt.");
                return Program.PROG_ST_CP2112_NO_DEV;
            }
            
            if (isOpen())
            {
                if(CP2112_DLL.HidSmbus_Close(connectedDevice) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    Console.WriteLine("<WARN> device closed not success.");
                }
            }
            
            if (CP2112_DLL.HidSmbus_Open(ref connectedDevice, 0, vid, pid) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                Console.WriteLine("<FAIL> opened device.");
                return Program.PROG_ST_CP2112_FAIL_OPEN;
            }

            if (CP2112_DLL.HidSmbus_SetSmbusConfig(connectedDevice, 480000, 0x02, 0, 20, 20, 0, 0x03) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                Console.WriteLine("<FAIL> config bus.");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_CP2112_FAIL_CONFIG;
            }
            return Program.PROG_ST_SUCCESS;
        }

        /// <summary>
        /// Programs one image into one chip. It returns Program codes, or 8 when the boot flag
        /// write fails and 9 when the boot flag CRC differs. The steps run in order: ISP mode,
        /// default registers, flash ID log, GPIO, write protection cleared, then bank 0 erased
        /// before any programming. Parts are written from the highest bank down, each nonzero bank
        /// erased just before it is written. Every failure after the bridge opens closes it before
        /// returning.
        /// </summary>
        int Rtd2188Update(string image,bool isFW1)
        {
            int errorCode = 0;
            if (image == string.Empty)
                return Program.PROG_ST_WRONG_IMAGE;
            // The image is loaded before the bridge is opened.
            List<FILEPARTINFO> fileParts = LoadImageFile(image);
            errorCode = openCp2112Device();
            if ( errorCode!= 0)
                return errorCode;
            
            Console.WriteLine("<INFO> Opened device, start progress.");
            if (Rtd2188EnterIsp(isFW1) == false)
            {
                Console.WriteLine("<WARN> enter ISP mode again.");
                if(Rtd2188EnterIsp(isFW1) == false)
                {
                    Console.WriteLine("<ERR> Cannot enter ISP mode.");
                    CP2112_DLL.HidSmbus_Close(connectedDevice);
                    return Program.PROG_ST_FAIL_UPDATE_ISP;
                }
            }
            else
            {
                Console.WriteLine("<INFO> enter ISP mode.");
            }
            
            // This runs on the worker thread, so the progress bar is shown through Invoke on the
            // UI thread.
            this.Invoke((Action)(() =>
            {
                progressBar1.Visible = true;
            }));

            Rtd2188SetDefaultValue();

            var flashID = Rtd2188DetectFlashType();
            if(flashID.Length == 4)
                Console.WriteLine("<INFO> Flash MID={0:X2}, TypeID={1:X2}, CapacityID={2:X2}, DeviceID={3:X2} .",flashID[0],flashID[1],flashID[2],flashID[3]);
        
            Rtd2188ConfigureGPIO();
            Rtd2188ControlSoftwareWP(true);

            if (Rtd2188EraseBank(0) == false)
            {
                Console.WriteLine("<ERR> Erase Bank0 failed (boot flag).");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_FAIL_UPDATE_ERASE;
            }
            Console.WriteLine("<INFO> Erase Bank0 .");
            for (int i = (fileParts.Count - 1); i >= 0; i--)
            {
                // Equals PartStartAddress, since LoadImageFile places part i at i times 0x10000.
                UInt32 flashAddress = (UInt32) i << 16;
                // Bank 0 was erased before the loop and is not erased again here, so it is written
                // last.
                if (i != 0)
                {
                    if (Rtd2188EraseBank((byte)i) == false)
                    {
                        Console.WriteLine("<ERR> Erase Bank={0} failed.",i);
                        CP2112_DLL.HidSmbus_Close(connectedDevice);
                        return Program.PROG_ST_FAIL_UPDATE_ERASE;
                    }
                    Console.WriteLine("<INFO> Erase Bank{0}-{1:X}.",i,flashAddress);
                }
                // The offset of the last non-0xFF byte, passed as the count.
                // Rtd2188WriteBlockDateToFlash turns it into a page count and an inclusive CRC
                // range.
                UInt32 std_prog_bytes = fileParts[i].PartEndAddress - fileParts[i].PartStartAddress;
                if (Rtd2188WriteBlockDateToFlash(fileParts[i].PartStartAddress, fileParts[i].PartData, std_prog_bytes, fileParts[i].crc) == false)
                {
                    Console.WriteLine("<ERR> Program Bank={0}, WriteBytes={1:X} failed.", i, std_prog_bytes);
                    CP2112_DLL.HidSmbus_Close(connectedDevice);
                    return Program.PROG_ST_FAIL_UPDATE_PROG_DATA;
                }
                Console.WriteLine("<INFO> Program Bank{0} -Start:{1:X},WriteBytes:{2:X} .", i, flashAddress , std_prog_bytes);
            }

            var setBootByte = new Byte[2];
            setBootByte[0] = 0x55;
            setBootByte[1] = 0xAA;
            // 28*1024 is 0x7000, the same tag offset the select handlers look for. The 2-byte
            // write goes through the single-page path.
            if (Rtd2188WriteDateToFlash(28*1024, setBootByte,setBootByte.Length) == false)
            {
                Console.WriteLine("<ERR> Update bootflag (0x55AA) failed.");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return 8;
            }

            // The inclusive range 0x7000 to 0x7001 covers exactly the two flag bytes and is
            // compared with CRC8 over those same two bytes.
            var fwSideFlagCrc = Rtd2188CheckCRC(28 * 1024,28 * 1024 + 1);
            var crc8 = CRC8(setBootByte,2);
            if (fwSideFlagCrc != crc8)
            {
                Console.WriteLine("<INFO> CRC not match SW={0:X2}, HW={1:X2}.",crc8,fwSideFlagCrc);
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return 9;
            }

            // Logs 16 bytes from 0x7000; what is read has no effect on the return value.
            var showBoot = Rtd2188ReadDateFromFlash(28*1024, 16);
            Console.WriteLine(" 0x7000 Data:");
            for( byte i = 0; i < 16; i++)
            {
                Console.Write(" {0:X2} ", showBoot[i]);
            }
            Console.WriteLine("");

            Rtd2188ControlSoftwareWP(false);
            Rtd2188Reset();
            //END programming flow.
            CP2112_DLL.HidSmbus_Close(connectedDevice);
            return Program.PROG_ST_SUCCESS;
        }

        /// <summary>
        /// Works whichever control has focus, because InitializeComponent sets KeyPreview on the
        /// form.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+D shows the hidden Dump button.
            if (e.Control && e.KeyCode == Keys.D)
                button_dumpFw1.Visible = true;
        }

        /// <summary>
        /// Fires every 1000 ms between timer1.Start and timer1.Stop in Rtd2188FwUpdate. The mm\:ss
        /// format shows minutes within the hour, so 75 s reads 01:15 and 3725 s reads 02:05.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            fwUpdateTime++;

            TimeSpan ts = TimeSpan.FromSeconds(fwUpdateTime);
            string time_str = ts.ToString(@"mm\:ss");

            label_updateTime.Text = "Update Time: " + time_str;
        }

        /// <summary>
        /// Worker-thread body. It updates FW1 and then FW2 for each non-empty path and records
        /// failures as bits in err: 1 for FW1, 2 for FW2, so both failing gives 3. All control
        /// changes go through Invoke. At the end it re-enables the buttons button_updateFW_Click
        /// disabled, shows OK or NG, and stops the timer. For err 1 or 2 with only one image
        /// chosen, label_msg keeps the text set during that image's update.
        /// </summary>
        public void Rtd2188FwUpdate()
        {
            lock (lockIniDevice)
            {
                int err = 0;
                fwUpdateTime = 0;
                this.Invoke((Action)(() =>
                {
                    label_updateTime.Visible = true;
                    timer1.Start();
                }));
                if (fw_image1_path != string.Empty)
                {
                    this.Invoke((Action)(() =>
                    {
                        label_msg.Text = " Updated FW1 ...";
                    }));
                    // Any nonzero return from Rtd2188Update counts as a failure.
                    if (Rtd2188Update(fw_image1_path,true) !=  0 )
                    {
                        err = 1;                
                        this.Invoke((Action)(() =>
                        {
                            label_msg.Text = "Updated FW1 fail.";
                        }));
                    }
                    else 
                        this.Invoke((Action)(() =>
                        {
                            label_msg.Text = "Updated FW1 completed.";
                        }));
                }

                if (fw_image2_path != string.Empty)
                {
                    this.Invoke((Action)(() =>
                    {
                        // Appends when FW1 also ran, so the FW1 result stays visible next to the
                        // FW2 progress.
                        if(fw_image1_path != string.Empty)
                        {
                            label_msg.Text += " Updated FW2 ...";
                        }
                        else
                        {
                            label_msg.Text = "Updated FW2 ...";
                        }
                    }));

                    if (Rtd2188Update(fw_image2_path,false) != 0)
                    {
                        err |= 2;
                    }
                    else
                    {
                        this.Invoke((Action)(() =>
                        {
                            // The combined message is used only when FW1 was chosen and succeeded.
                            if (fw_image1_path != string.Empty && err == 0)
                            {
                                label_msg.Text = "Updated FW1,FW2 completed";
                            }
                            else
                            {
                                label_msg.Text = "Updated FW2 completed.";
                            }
                        }));
                    }
                }

                this.Invoke((Action)(() =>
                {
                    progressBar1.Visible = false;
                    button_updateFW.Enabled = true;
                    button_selectFw1.Enabled = true;
                    button_selectFw2.Enabled = true;
                    button_readFw.Enabled = true;
                    if (err == 0)
                    {
                        label_done.Text = "OK";
                        label_done.ForeColor = Color.Green;
                        label_done.Visible = true;
                    }
                    else
                    {
                        label_done.Visible = true;

                        switch (err)
                        {
                            case 1:
                            {
                                if(fw_image2_path != string.Empty)
                                    label_msg.Text = "Updated FW1 failed, FW2 completed.";
                            }
                            break;
                            case 2:
                            {
                                if (fw_image1_path != string.Empty)
                                    label_msg.Text = "Updated FW1 completed, FW2 failed.";
                            }
                            break;
                            case 3:
                            {
                                label_msg.Text = "Updated FW1 and FW2 are failed.";
                            }
                            break;
                        }
                        label_done.Text = "NG";
                        label_done.ForeColor = Color.Red;
                    }
                    timer1.Stop();
                }));

            }
        }

        /// <summary>
        /// Starts an update only when exactly one bridge is present. It closes any leftover handle,
        /// disables the four action buttons until Rtd2188FwUpdate re-enables them, and starts the
        /// worker with the UI thread's culture and UI culture copied onto it. No bridge, several
        /// bridges, or a failed count query only show a message.
        /// </summary>
        private void button_updateFW_Click(object sender, EventArgs e)
        {
            uint deviceCounter = 0;

            if (CP2112_DLL.HidSmbus_GetNumDevices(ref deviceCounter, vid, pid) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS) // Check if 2188 dongle connected 
            {
                if (deviceCounter == 1) // single device connected
                {
                    //it maybe opened when user disconnected dongle.
                    if (CP2112_DLL.HidSmbus_Close(connectedDevice) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                    {
                        Console.WriteLine("<WARN> device closed not success.");
                    }
                    button_updateFW.Enabled = false;
                    button_selectFw1.Enabled = false;
                    button_selectFw2.Enabled = false;
                    button_readFw.Enabled = false;

                    label_done.Visible = false;
                    progressBar1.Value = 0;
                    progressBar1.Visible = true;
                    progressBar1.Enabled = true;
                    newth = new Thread(Rtd2188FwUpdate)
                    {
                        CurrentCulture = Thread.CurrentThread.CurrentCulture,
                        CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                    };
                    newth.Start();
                }
                else if (deviceCounter > 1) //more than one device connected
                {
                    MessageBox.Show("More than one docke connected. Abort", "WARNNING");
                }
                else
                {
                    MessageBox.Show("No devices Connected");
                }
            }
            else
            {
                Console.WriteLine("<FAIL> FAIL get device counnt.");
                MessageBox.Show("No devices Connected");
            }
        }
    }
}
