// Stand-in for the CP2112 USB-to-SMBus bridge library (namespace SLAB_HID_TO_SMBUS) and for
// the dock behind it: an I2C mux at 0xE0 and two RTD2188 chips at 0x94, each with a 512 KiB
// SPI flash. It is not the bridge's library: it holds only the members that Form1 and
// RTD2188_API call, and its chip model follows the register sequences of those two callers.
// Settings: CP2112_STUB_DOCKS (docks attached, default 1), CP2112_STUB_DIR (folder of
// rtd2188-1.bin and rtd2188-2.bin, default cp2112-stub in the temp folder) and
// CP2112_STUB_SILENT (chip 1 or 2 that does not answer: its writes are lost and its reads
// return no bytes, as on a timeout). Open loads both files (a missing one is an erased flash)
// and Close writes them back.
using System;
using System.Collections.Generic;
using System.IO;

namespace SLAB_HID_TO_SMBUS
{
    public enum _USBXPRESS_RESULT
    {
        USB_XPRESS_SUCCESS = 0,
        /// <summary>
        /// Every failure in this stub is this single value, whereas the real CP2112 library reports
        /// a distinct status code for each kind of error.
        /// </summary>
        USB_XPRESS_FAILURE = 1,
    }

    public static class CP2112_DLL
    {
        public static class HID_SMBUS_S0
        {
            public const byte HID_SMBUS_S0_IDLE = 0x00;
            public const byte HID_SMBUS_S0_COMPLETE = 0x02;
        }

        const int FlashSize = 512 * 1024;
        static readonly IntPtr handle = new IntPtr(1);
        static bool opened;
        static Chip[] chips;
        static int selected;
        static int silent;
        static bool readPending;
        static byte pendingRegister;
        static ushort pendingCount;
        static readonly Queue<byte> readQueue = new Queue<byte>();

        /// <summary>
        /// One RTD2188 in ISP mode: its registers, the 0xF4/0xF5 table, the write FIFO and its
        /// flash.
        /// </summary>
        class Chip
        {
            public readonly byte[] reg = new byte[256];
            public readonly byte[] table = new byte[256];
            public readonly List<byte> fifo = new List<byte>();
            public byte[] flash;

            int Address
            {
                get { return ((reg[0x64] << 16) | (reg[0x65] << 8) | reg[0x66]) % FlashSize; }
                set { reg[0x64] = (byte)(value >> 16); reg[0x65] = (byte)(value >> 8); reg[0x66] = (byte)value; }
            }

            public void LoadVersion()
            {
                table[0x04] = flash[0x7005];
                table[0x07] = flash[0x7006];
            }

            public void Write(byte register, byte[] buffer, int count)
            {
                if (register == 0x70)
                {
                    for (int i = 1; i < count; i++)
                        fifo.Add(buffer[i]);
                    return;
                }
                if (count < 2)
                    return;
                byte value = buffer[1];
                switch (register)
                {
                    case 0x6F:
                        reg[0x6F] = (byte)(value & ~0x35);
                        if ((value & 0x04) != 0)
                            reg[0x75] = Crc(Address, ((reg[0x72] << 16) | (reg[0x73] << 8) | reg[0x74]) % FlashSize);
                        if ((value & 0x20) != 0)
                        {
                            int n = Math.Min(reg[0x71] + 1, fifo.Count);
                            for (int i = 0; i < n; i++)
                                flash[(Address + i) % FlashSize] &= fifo[i];
                            fifo.Clear();
                        }
                        break;
                    case 0x60:
                        reg[0x60] = (byte)(value & ~0x01);
                        if ((value & 0x01) != 0)
                            RunFlashCommand(reg[0x61]);
                        break;
                    case 0xF5:
                        table[reg[0xF4]] = value;
                        break;
                    case 0xEE:
                        reg[0xEE] = value;
                        if ((value & 0x02) != 0)
                            LoadVersion();
                        break;
                    default:
                        reg[register] = value;
                        break;
                }
            }

            void RunFlashCommand(byte command)
            {
                switch (command)
                {
                    case 0xD8:
                        Erase(Address & ~0xFFFF, 0x10000);
                        break;
                    case 0x20:
                        Erase(Address & ~0xFFF, 0x1000);
                        break;
                    case 0x9F:
                        // JEDEC ID of a 4 Mbit (512 KiB) SPI flash.
                        reg[0x67] = 0xEF;
                        reg[0x68] = 0x40;
                        reg[0x69] = 0x13;
                        break;
                    case 0xAB:
                        reg[0x67] = 0x12;
                        break;
                }
            }

            public void Erase(int start, int length)
            {
                for (int i = start; i < start + length; i++)
                    flash[i] = 0xFF;
            }

            /// <summary>
            /// CRC-8, polynomial 0x07, initial value 0, MSB first, over flash start..end inclusive.
            /// </summary>
            byte Crc(int start, int end)
            {
                byte crc = 0;
                for (int a = start; a <= end; a++)
                {
                    crc ^= flash[a];
                    for (int bit = 0; bit < 8; bit++)
                        crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
                }
                return crc;
            }

            public byte Read(byte register)
            {
                if (register == 0x70)
                {
                    int address = Address;
                    Address = (address + 1) % FlashSize;
                    return flash[address];
                }
                if (register == 0xF5)
                    return table[reg[0xF4]];
                return reg[register];
            }
        }

        static string FlashFile(int chip)
        {
            string dir = Environment.GetEnvironmentVariable("CP2112_STUB_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "cp2112-stub");
            return Path.Combine(dir, "rtd2188-" + (chip + 1) + ".bin");
        }

        static uint Docks()
        {
            uint docks;
            return uint.TryParse(Environment.GetEnvironmentVariable("CP2112_STUB_DOCKS"), out docks) ? docks : 1;
        }

        static _USBXPRESS_RESULT Result(bool success)
        {
            return success ? _USBXPRESS_RESULT.USB_XPRESS_SUCCESS : _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
        }

        static bool IsValid(IntPtr device)
        {
            return opened && device == handle;
        }

        public static _USBXPRESS_RESULT HidSmbus_GetNumDevices(ref uint numDevices, ushort vid, ushort pid)
        {
            numDevices = (vid == 0x10C4 && pid == 0xEA90) ? Docks() : 0;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        /// <summary>
        /// Any device number below the dock count opens the same single handle and the same pair of
        /// chips, so with two docks attached both numbers reach one dock; the real library opens a
        /// separate bridge for each number.
        /// </summary>
        public static _USBXPRESS_RESULT HidSmbus_Open(ref IntPtr device, uint deviceNum, ushort vid, ushort pid)
        {
            uint count = 0;
            HidSmbus_GetNumDevices(ref count, vid, pid);
            if (deviceNum >= count)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            chips = new Chip[2];
            for (int i = 0; i < chips.Length; i++)
            {
                chips[i] = new Chip();
                string file = FlashFile(i);
                chips[i].flash = new byte[FlashSize];
                chips[i].Erase(0, FlashSize);
                if (File.Exists(file))
                {
                    byte[] saved = File.ReadAllBytes(file);
                    Array.Copy(saved, chips[i].flash, Math.Min(saved.Length, FlashSize));
                }
                chips[i].LoadVersion();
            }
            int chip;
            silent = int.TryParse(Environment.GetEnvironmentVariable("CP2112_STUB_SILENT"), out chip) ? chip - 1 : -1;
            readQueue.Clear();
            opened = true;
            device = handle;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        public static _USBXPRESS_RESULT HidSmbus_IsOpened(IntPtr device, ref int isOpened)
        {
            isOpened = IsValid(device) ? 1 : 0;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        public static _USBXPRESS_RESULT HidSmbus_Close(IntPtr device)
        {
            if (!IsValid(device))
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            Directory.CreateDirectory(Path.GetDirectoryName(FlashFile(0)));
            for (int i = 0; i < chips.Length; i++)
                File.WriteAllBytes(FlashFile(i), chips[i].flash);
            opened = false;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        /// <summary>
        /// Only the handle is checked: the bit rate, the timeouts, the retry count and the
        /// auto-read setting are all ignored, whereas the real library applies them to the bridge.
        /// </summary>
        public static _USBXPRESS_RESULT HidSmbus_SetSmbusConfig(IntPtr device, uint bitRate, byte address, int autoReadRespond,
            ushort writeTimeout, ushort readTimeout, int sclLowTimeout, ushort transferRetries)
        {
            return Result(IsValid(device));
        }

        public static _USBXPRESS_RESULT HidSmbus_WriteRequest(IntPtr device, byte slaveAddress, byte[] buffer, byte numBytesToWrite)
        {
            if (!IsValid(device) || numBytesToWrite < 1)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            if (slaveAddress == 0xE0)
            {
                if (buffer[0] == 4 || buffer[0] == 5)
                    selected = buffer[0] - 4;
                return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
            }
            if (slaveAddress != 0x94)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            if (selected != silent)
                chips[selected].Write(buffer[0], buffer, numBytesToWrite);
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        public static _USBXPRESS_RESULT HidSmbus_AddressReadRequest(IntPtr device, byte slaveAddress, ushort numBytesToRead,
            byte targetAddressSize, byte[] targetAddress)
        {
            if (!IsValid(device) || slaveAddress != 0x94)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            readPending = true;
            pendingRegister = targetAddress[0];
            pendingCount = numBytesToRead;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        /// <summary>
        /// numBytesToRead is ignored and the count comes from the preceding address read request;
        /// the real call asks the bridge for the number of bytes given here.
        /// </summary>
        public static _USBXPRESS_RESULT HidSmbus_ForceReadResponse(IntPtr device, ushort numBytesToRead)
        {
            if (!IsValid(device) || !readPending)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            for (int i = 0; i < pendingCount && selected != silent; i++)
                readQueue.Enqueue(chips[selected].Read(pendingRegister));
            readPending = false;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        /// <summary>
        /// With nothing queued this fails at once and leaves status unchanged, where the real call
        /// waits up to its response timeout; a silent chip lands here because its forced read
        /// queues no bytes.
        /// </summary>
        public static _USBXPRESS_RESULT HidSmbus_GetReadResponse(IntPtr device, ref byte status, byte[] buffer, byte bufferSize,
            ref byte numBytesRead)
        {
            numBytesRead = 0;
            if (!IsValid(device) || readQueue.Count == 0)
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            while (readQueue.Count > 0 && numBytesRead < Math.Min((int)bufferSize, 61))
                buffer[numBytesRead++] = readQueue.Dequeue();
            status = HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }

        public static _USBXPRESS_RESULT HidSmbus_TransferStatusRequest(IntPtr device)
        {
            return Result(IsValid(device));
        }

        /// <summary>
        /// Always reports completion and leaves detailedStatus, numRetries and bytesRead untouched,
        /// whereas the real bridge fills them from the transfer it ran.
        /// </summary>
        public static _USBXPRESS_RESULT HidSmbus_GetTransferStatusResponse(IntPtr device, ref byte status, ref byte detailedStatus,
            ref ushort numRetries, ref ushort bytesRead)
        {
            if (!IsValid(device))
                return _USBXPRESS_RESULT.USB_XPRESS_FAILURE;
            status = HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE;
            return _USBXPRESS_RESULT.USB_XPRESS_SUCCESS;
        }
    }
}
