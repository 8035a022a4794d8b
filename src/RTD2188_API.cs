/*
 * Updates the firmware of the device at rtd2188_i2c through a CP2112 USB-to-SMBus bridge. It loads
 * a binary image, splits it into 64 KiB parts, then erases and programs the device's flash bank by
 * bank, checking each step against a CRC the device computes. Every register access is either a
 * two-byte SMBus write of register and value, or a register write followed by a read through
 * AddressRead, all over the single static handle connectedDevice. Rtd2188Update and read_version
 * are the entry points; each opens the bridge with openCp2112Device, writes a selector pair to
 * mux_i2c, does its work and closes the handle. Rtd2188Update keeps a fixed order: enter ISP,
 * default registers, flash ID, GPIO, ControlSoftwareWP(true), erase and program, the 0x55AA flag
 * at 0x7000 with its CRC check, then ControlSoftwareWP(false) and reset.
 */
using SLAB_HID_TO_SMBUS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RTD2188_UPDATER
{
    /// <summary>
    /// The bridge handle is static and shared by all instances, while the three page counters
    /// belong to each instance and are set by LoadImageFile.
    /// </summary>
    class RTD2188_API
    {
        /// <summary>
        /// Both IDs filter HidSmbus_GetNumDevices and HidSmbus_Open, so only a bridge with exactly
        /// this pair is counted or opened.
        /// </summary>
        private const UInt16 vid = 0x10C4;              //Silicon Labs Vendor ID
        private const UInt16 pid = 0xEA90;               //CP2112 Default Product ID
        /// <summary>
        /// Value Rtd2188EraseBank requires from Rtd2188CheckCRC over a whole 64 KiB bank after
        /// erasing; any other result counts as a failed erase.
        /// </summary>
        private const byte crc_block = 0xDE;
        /// <summary>
        /// Same role as crc_block, but for the 4 KiB range that Rtd2188EraseSector checks.
        /// </summary>
        private const byte crc_sector = 0x09;
        /// <summary>
        /// SMBus addresses here are in 8-bit form, as the CP2112 library takes them.
        /// </summary>
        private const byte rtd2188_i2c = 0x94;
        /// <summary>
        /// Also in 8-bit form; Rtd2188EnterIsp and read_version write {4,4} here when their flag is
        /// true and {5,5} otherwise, before any access to rtd2188_i2c.
        /// </summary>
        private const byte mux_i2c = 0xE0;
        /// <summary>
        /// Static, so every instance shares one handle; openCp2112Device closes whatever handle is
        /// open before opening a new one, and every method here uses this field without taking a
        /// handle as a parameter.
        /// </summary>
        private static IntPtr connectedDevice = new IntPtr();
        /// <summary>
        /// Set by LoadImageFile to the image size in whole 256-byte pages, rounded down; e.g. a
        /// 0x18000-byte file gives 384.
        /// </summary>
        private UInt16 totalProgPage;
        private UInt16 curProgPage;
        /// <summary>
        /// Set by LoadImageFile to totalProgPage / 100, rounded down, so an image under 100 pages
        /// (25,600 bytes) gives 0 and the 384-page example gives 3.
        /// </summary>
        private UInt16 percentPerPage;
        
        /// <summary>
        /// One 64 KiB slice of the image as LoadImageFile builds it: PartData holds 0x10000 bytes
        /// padded with 0xFF, PartStartAddress is the slice index times 0x10000, PartEndAddress is
        /// the absolute address of its last non-0xFF byte and crc is CRC8 over PartData from offset
        /// 0 through that byte.
        /// </summary>
        public class FILEPARTINFO
        {
            public uint PartStartAddress;
            public uint PartEndAddress;
            public uint PartSize;
            public byte    crc;
            public byte[] PartData;
        }

        /// <summary>
        /// Computes an MSB-first CRC-8 with polynomial 0x07 and initial value 0, one bit at a time:
        /// each step shifts crc left and XORs 0x07 when the bit shifted out differs from the data
        /// bit. The loop counts down from len as passed in, so len must not exceed buffer.Length.
        /// Example: {0x01} leaves crc 0 for seven bits, then the last bit XORs in 0x07, giving
        /// 0x07. Rtd2188Update compares this result with the device's Rtd2188CheckCRC over the same
        /// bytes.
        /// </summary>
        private byte CRC8(byte[] buffer, uint len)
        {
            byte crc = 0x00;
            uint length = len;
            if (buffer.Length < len)
                len = (uint)buffer.Length;

            // A uint can only be <= 0 when it is 0, so an empty length returns 0 before the loop.
            if (length <= 0) return crc;
            int idx = 0;
            while (length-- != 0)
            {
                // The mask walks 0x80, 0x40 down to 0x01, so each byte is fed most significant bit
                // first; the loop ends when i /= 2 reaches 0.
                for (byte i = 0x80; i != 0; i /= 2)
                {
                    if ((crc & 0x80) != 0)
                    {
                        // On a byte in the default unchecked context, *= 2 drops the bit shifted
                        // out, acting as a left shift by one.
                        crc *= 2;
                        crc ^= 7;
                    }
                    else
                        crc *= 2;
                    if ((buffer[idx] & i) != 0)
                        crc ^= 7;
                }
                idx++;
            }
            return crc;
        }

        /// <summary>
        /// Requires exactly one bridge with vid/pid: zero devices or a failed count give
        /// PROG_ST_CP2112_NO_DEV, and two or more give PROG_ST_CP2112_MULT_DEV, so the fixed device
        /// index 0 passed to HidSmbus_Open can only mean that one bridge. On success
        /// connectedDevice is open and configured; if configuration fails, it is closed again
        /// before returning.
        /// </summary>
        private int openCp2112Device()
        {
            UInt32 pNumDevice = 0;
            if (CP2112_DLL.HidSmbus_GetNumDevices(ref pNumDevice, vid, pid) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                if (pNumDevice < 1)
                    return Program.PROG_ST_CP2112_NO_DEV;
                if (pNumDevice > 1)
                    return Program.PROG_ST_CP2112_MULT_DEV;
            }
            else
            {
                Console.WriteLine("<FAIL> cann't get device counnt.");
                return Program.PROG_ST_CP2112_NO_DEV;
            }

            // A handle left open by an earlier call is closed first; a failed close only logs a
            // warning and the open still goes ahead.
            if (isOpen() && CP2112_DLL.HidSmbus_Close(connectedDevice) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                Console.WriteLine("<WARN> device closed not success.");

            // Open device
            if (CP2112_DLL.HidSmbus_Open(ref connectedDevice, 0, vid, pid) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                Console.WriteLine("<FAIL> opened device.");
                return Program.PROG_ST_CP2112_FAIL_OPEN;
            }

            // In the library's argument order: 480000 Hz bit rate, the bridge's own address 0x02,
            // auto read response off, 20 ms write and read timeouts, no SCL-low timeout and 3
            // transfer retries. With auto read response off, reads must be pulled with
            // HidSmbus_ForceReadResponse and HidSmbus_GetReadResponse, which is what AddressRead
            // and read_version do.
            if (CP2112_DLL.HidSmbus_SetSmbusConfig(connectedDevice, 480000, 0x02, 0, 20, 20, 0, 0x03) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                Console.WriteLine("<FAIL> config bus.");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_CP2112_FAIL_CONFIG;
            }
            return Program.PROG_ST_SUCCESS;
        }

        /// <summary>
        /// Writes the selector pair to mux_i2c without checking the result, waits, sets 0x80 in
        /// register 0x6f, and succeeds once bit 7 of 0x6f reads back set. Returns false when the
        /// bridge is not open, when the 0x6f write fails, or when the bit is still clear after the
        /// retries.
        /// </summary>
        private bool Rtd2188EnterIsp(bool isFw1)
        {
            if (isOpen())
            {
                if (isFw1)
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 4, 4 }, 2);
                else
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 5, 5 }, 2);

                // 10 ms pause between the selector write and the first access to rtd2188_i2c.
                Thread.Sleep(10);
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6f, 0x80 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x80) != 0x80)
                    {
                        // Up to 10 more reads 2 ms apart, about 20 ms in all, before giving up.
                        for (int retryCount = 10; retryCount > 0; retryCount--)
                        {
                            Thread.Sleep(2);
                            if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x80) == 0x80)
                                return true;
                        }
                        Console.WriteLine("<WARN> failed");
                        return false;
                    }
                    return true;
                }
                else
                    Console.WriteLine("<WARN> Send cmd failed");
            }
            else
                Console.WriteLine("<WARN> device hasn't opened");
            return false;
        }

        /// <summary>
        /// Sets bit 1 (0x02) of register 0xee by read-modify-write and keeps the other bits; e.g. a
        /// read of 0x44 writes back 0x46. If the read fails, AddressRead yields 0, so 0x02 alone is
        /// written. Returns false without logging when the bridge is not open.
        /// </summary>
        private bool Rtd2188Reset()
        {
            if (isOpen())
            {
                byte[] tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xee }, 1);
                tempbuf[0] |= 0x02;
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xee, tempbuf[0] }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    // The 10 ms pause is taken only after a successful write; in Rtd2188Update the
                    // bridge is closed right after this returns.
                    Thread.Sleep(10);
                    Console.WriteLine("<INFO> reset device");
                    return true;
                }
                else
                    Console.WriteLine("<WARN> device hasn't reset");
            }
            return false;
        }

        /// <summary>
        /// Writes a fixed list of register values in the order shown. Bytes read back from 0xf5 are
        /// discarded and no write result is checked, so it returns true whenever the bridge is
        /// open. It uses the same pattern as Rtd2188ConfigureGPIO and read_version: write 0xf4,
        /// then read or write 0xf5.
        /// </summary>
        private bool Rtd2188SetDefaultValue()
        {
            if (isOpen())
            {
                Console.WriteLine("<INFO> config default.");
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x00 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4,0x00 }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x0f }, 2);
                AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x00 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1e, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1f, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x20, 0x1c }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2c, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2d, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x2e, 0x1c }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1b, 0x02 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1c, 0x30 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x1d, 0x1c }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x62, 0x06 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x63, 0x50 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6a, 0x03 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6b, 0x0b }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6c, 0x00 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xed, 0x84 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xee, 0x04 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xe9, 0x81 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x06 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0xa0 }, 2);
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x74 }, 2);
                Console.WriteLine("<INFO> config default is done.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns four bytes that Rtd2188Update logs as MID, TypeID, CapacityID and DeviceID. The
        /// first three come from registers 0x67, 0x68 and 0x69 after the first command sequence;
        /// the fourth comes from 0x67 after the second. The array always has four elements, and
        /// each one is overwritten by a read that gives 0 on failure, so the 0xFF start values
        /// never reach the caller. It does not check isOpen.
        /// </summary>
        private byte[] Rtd2188DetectFlashType()
        {
            byte[] retArr = new byte[4] {0xFF,0xFF,0xFF,0xFF};
                
            Console.WriteLine("<INFO> detect flash");
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x46 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x47 }, 2);
            byte[] valArr = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            // Bit 0 of 0x60 is polled until clear, up to 20 reads 1 ms apart; a timeout is not
            // reported and the ID registers are read anyway.
            if ((valArr[0] & 0x01) != 0)
            {
                for (int retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    valArr = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                    if ((valArr[0] & 0x01) == 0)
                            break;
                }
            }
            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x67 }, 1);
            retArr[0] = valArr[0];
            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x68 }, 1);
            retArr[1] = valArr[0];
            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x69 }, 1);
            retArr[2] = valArr[0];

            // Second sequence, with the same command, start, poll and read pattern as above; this
            // time the three address registers 0x64 to 0x66 are zeroed before 0x5b starts it.
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x5a }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0xab }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, 0 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, 0 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, 0 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x5b }, 2);
            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
            if ((valArr[0] & 0x01) != 0)
                    {
                        for (int retryCount = 20; retryCount > 0; retryCount--)
                        {
                            Thread.Sleep(1);
                            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1);
                            if ((valArr[0] & 0x01) == 0)
                                break;
                        }
                    }
            valArr = AddressRead(rtd2188_i2c, new byte[] { 0x67 }, 1);
            retArr[3] = valArr[0];

            Console.WriteLine("<INFO> detect flash is done");
            return retArr;
        }

        /// <summary>
        /// Writes a fixed sequence through the 0xf4/0xf5 pair and always returns true. No write
        /// result is checked, and of the values read back only the one taken after 0xf4 is set to
        /// 0x16 is used.
        /// </summary>
        private bool Rtd2188ConfigureGPIO()
        {
            Console.WriteLine("<INFO> config GPIO.");
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            byte[] tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x00 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x00 }, 2);
            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x0f }, 2);
            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x06 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x10 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x16 }, 2);
            // This read feeds the masked write below; the reads before it are simply overwritten.
            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xf5 }, 1);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x10 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x16 }, 2);
            // Keeps the high nibble and sets the low nibble to 1; e.g. a read of 0x5A becomes
            // 0x51, and a failed read gives 0x01.
            tempbuf[0] &= 0xF0;
            tempbuf[0] |= 0x01;
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5,tempbuf[0] }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0xFE }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x06 }, 2);
            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0xF5 }, 1);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF4, 0x06 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xF5, 0x01 }, 2);

            Console.WriteLine("<INFO> config GPIO is done.");
            // The 5 ms pause comes after the log line, so it delays the caller's next register
            // access.
            Thread.Sleep(5);
            return true;
        }

        /// <summary>
        /// Runs two command sequences through 0x60, 0x61 and 0x64; each is started by writing 0x69
        /// to 0x60 and followed by a wait of up to 20 ms on bit 0 of 0x60. Only the first depends
        /// on the argument: 0x64 gets 0x00 when disabled is true and 0xFF otherwise, while the
        /// second always writes 0x00. It always returns true, even after a timed-out wait.
        /// Rtd2188Update calls it with true before erasing and with false after the boot flag
        /// check.
        /// </summary>
        private bool Rtd2188ControlSoftwareWP(bool disabled)
        {
            byte command = 0xFF;

            if (disabled)
                command = 0x00;

            Console.WriteLine("<INFO> SW-WP config:{0}.", disabled);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x68 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x01 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] {0x64, command }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x69 }, 2);

            //Wait for Flash ready
            if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) != 0)
            {
                for (int retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) == 0)
                        break;
                }
            }

            // Write Status Register
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x68 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x31 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, 0x00 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0x69 }, 2);
            //Wait for Flash ready
            if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) != 0)
            {
                for (int retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) == 0)
                        break;
                }
            }
            Console.WriteLine("<INFO> SW-WP config is done.");
            // An extra 2 ms after the last wait before returning.
            Thread.Sleep(2);
            return true;
        }

        /// <summary>
        /// Has the device compute a CRC over flash from start to end and returns register 0x75.
        /// Callers treat end as inclusive: Rtd2188Update checks the two-byte flag at 0x7000 with
        /// end 0x7001 against CRC8 over those two bytes. Only bits 0 to 23 of each address are
        /// sent; e.g. start 0x012345 becomes 0x01, 0x23, 0x45 in registers 0x64 to 0x66, and end
        /// goes to 0x72 to 0x74. A timeout in the wait is not reported, and 0x75 is read anyway.
        /// </summary>
        private byte Rtd2188CheckCRC(UInt32 start, UInt32 end)
        {
            byte startH = (byte)((start & 0xFF0000) >> 16);
            byte startM = (byte)((start & 0x00FF00) >> 8);
            byte startL = (byte)(start & 0x0000FF);
            byte endH = (byte)((end & 0xFF0000) >> 16);
            byte endM = (byte)((end & 0x00FF00) >> 8);
            byte endL = (byte)(end & 0x0000FF);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startH }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startM }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startL }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x72, endH }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x73, endM }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x74, endL }, 2);

            byte[] tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1);
            // Clearing bit 2 and then setting it leaves bit 2 set and every other bit as read,
            // e.g. 0x81 becomes 0x85; the poll below then waits for the device to clear it.
            tempbuf[0] &= 0xfb;
            tempbuf[0] |= 0x04;
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6f, tempbuf[0] }, 2);

            //Wait for CRC Fin
            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1);
            if ((tempbuf[0] & 0x04) != 0)
            {
                for (int retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1);
                    if ((tempbuf[0] & 0x04) == 0)
                            break;
                }
            }

            tempbuf = AddressRead(rtd2188_i2c, new byte[] { 0x75 }, 1);

            return tempbuf[0];
        }
      
        /// <summary>
        /// Erases the 64 KiB bank bankId, then checks it. The command loads bankId into 0x64 with
        /// 0x65 and 0x66 at 0 and is started by writing 0xb9 to 0x60. Success depends only on
        /// Rtd2188CheckCRC over bankStart to bankEnd matching crc_block, not on the poll. Example:
        /// bank 2 covers 0x20000 to 0x2FFFF.
        /// </summary>
        private bool Rtd2188EraseBank(byte bankId)
        {
            byte temp;
            UInt32 bankStart = (UInt32)bankId << 16;
            UInt32 bankEnd = bankStart | 0xFFFF;

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, bankId }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, 0 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, 0 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0xd8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb9 }, 2);

            if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) != 0)
            {
                int retryCount;
                for (retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) == 0)
                        break;
                }
                // retryCount reaches 0 only when all 20 polls saw bit 0 still set; a further 10 ms
                // is then given before the CRC check.
                if(retryCount == 0)
                    Thread.Sleep(10);
            }

            temp = Rtd2188CheckCRC(bankStart, bankEnd);
            if (temp != crc_block)
            {
                Console.WriteLine("<FAIL> Wrong CRC{0}:{1}.", temp, crc_block);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like Rtd2188EraseBank, but for one 4 KiB sector, with 0x20 in 0x61 and crc_sector as the
        /// expected CRC. The sector starts at bankId &lt;&lt; 16 | sectorId &lt;&lt; 12; e.g. bank
        /// 1, sector 3 covers 0x13000 to 0x13FFF with 0x65 = 0x30. Only sectorId 0 to 15 keeps the
        /// address inside the bank, since larger values carry into the bank bits of sectorStart and
        /// lose their top bits in the 0x65 byte. No extra wait follows a poll timeout.
        /// </summary>
        private bool Rtd2188EraseSector(byte bankId, byte sectorId)
        {
            UInt32 sectorStart = ((UInt32)bankId << 16) | ((UInt32)sectorId << 12);
            UInt32 sectorEnd = (sectorStart | 0xFFF);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, bankId }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, (byte)(sectorId<<4) }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, 0 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb8 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x61, 0x20 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x60, 0xb9 }, 2);

            if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) != 0)
            {
                for (int retryCount = 20; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x60 }, 1)[0] & 0x01) == 0)
                        break;
                }
            }

            if (Rtd2188CheckCRC(sectorStart, sectorEnd) != crc_sector)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Loads an address one below start into 0x64 to 0x66, writes 0x03 to 0x6A, discards one
        /// read of register 0x70, and returns the next numBytesToRead bytes read from 0x70, capped
        /// at 512 by AddressRead. Example: start 0x7000 loads 0x00, 0x6F, 0xFF; for start 0 the
        /// subtraction wraps and all three bytes are 0xFF. The result always has the capped length,
        /// with 0 in any byte not read.
        /// </summary>
        private byte[] Rtd2188ReadDateFromFlash(UInt32 start, UInt16 numBytesToRead)
        {
            start -= 1;

            byte startH = (byte)((start & 0xFF0000) >> 16);
            byte startM = (byte)((start & 0x00FF00) >> 8);
            byte startL = (byte)(start & 0x0000FF);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startH }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startM }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startL }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6A, 0x03 }, 2);

            AddressRead(rtd2188_i2c, new byte[] { 0x70 }, 1);
            return AddressRead(rtd2188_i2c, new byte[] { 0x70 }, numBytesToRead);
        }

        /// <summary>
        /// Writes up to 256 bytes at start: 0x6D gets 0x02, 0x71 gets the count minus one (2 bytes
        /// give 0x01, 256 give 0xFF), and 0x64 to 0x66 get the address. The bytes then stream to
        /// register 0x70, and 0xb2 is written to 0x6f. A count below 1 or above 256 returns false
        /// before any bus traffic, and a count above data.Length is lowered to it. Returns false
        /// when a data write fails or when bit 5 of 0x6f stays set after the final wait.
        /// </summary>
        private bool Rtd2188WriteDateToFlash(UInt32 start, byte[] data, int numBytesToWrite)
        {
            if (numBytesToWrite > 256 || numBytesToWrite < 1)
                return false;

            if (data.Length < numBytesToWrite)
                numBytesToWrite = data.Length;

            byte startH = (byte)((start & 0xFF0000) >> 16);
            byte startM = (byte)((start & 0x00FF00) >> 8);
            byte startL = (byte)(start & 0x0000FF);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6D, 0x02 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x71, (byte)(numBytesToWrite - 1) }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startH }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startM }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startL }, 2);

            // Waits for bit 4 of 0x6f to clear, up to 5 reads 1 ms apart, with 10 ms more if it
            // never does; the write goes ahead either way.
            if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x10) != 0)
            {
                int retryCount;
                for (retryCount = 5; retryCount > 0; retryCount--)
                {
                    Thread.Sleep(1);
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x10) == 0)
                        break;
                }
                if (retryCount == 0)
                    Thread.Sleep(10);
            }

            // Each SMBus write carries register 0x70 in byte 0 and up to 60 data bytes after it,
            // 61 bytes at most. Example: 130 bytes go out as two 61-byte writes and one 11-byte
            // write, while the 2-byte boot flag goes as one 3-byte write.
            byte[] wrBuf = new byte[61];
            int datCnt;
            int i=0;

            // The loop walks all of data; i counts the bytes in the current chunk and is reset to
            // 0 each time a 60-byte chunk is sent.
            for (datCnt = i=0; datCnt < data.Length; datCnt++)
            {
                wrBuf[i + 1] = data[datCnt];
                i++;
                if (i == 60)
                {
                    i = 0;
                    wrBuf[0] = 0x70;
                    if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, wrBuf, 61) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                    {
                        int retryCountTransferStatus;
                        // Polls the bridge's transfer status up to 5 times with no delay between
                        // polls and stops on COMPLETE or IDLE; if no poll gives either, it waits 1
                        // ms and moves on without failing.
                        for (retryCountTransferStatus = 5; retryCountTransferStatus > 0; retryCountTransferStatus--)
                        {
                            if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                byte statusCode = 0;
                                byte detail = 0;
                                ushort numRetries = 0;
                                ushort bytesRead = 0;
                                if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref statusCode, ref detail, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                {
                                    if (statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE || statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                            break;
                                }
                                else
                                    Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                            }
                            else
                                Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                        }
                        if (retryCountTransferStatus == 0)
                            Thread.Sleep(1);
                    }
                    else
                    {
                        Console.WriteLine("<FAIL> HidSmbus_WriteRequest@Rtd2188WriteDateToFlash");
                        return false;
                    }
                }
            }

            // Sends the partial last chunk; i++ counts the register byte, so 10 leftover bytes
            // make an 11-byte write.
            if(i>0)
            {
                wrBuf[0] = 0x70;
                i++;
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, wrBuf, (byte)i) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    int retryCountTransfer;
                    for (retryCountTransfer = 5; retryCountTransfer > 0; retryCountTransfer--)
                    {
                        if(CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                        {
                            byte statusCode = 0;
                            byte detail = 0;
                            ushort numRetries = 0;
                            ushort bytesRead = 0;
                            if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref statusCode, ref detail, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                if (statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE || statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                        break;
                            }
                            else
                                Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                        }
                        else
                           Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                    }
                    if (retryCountTransfer == 0)
                        Thread.Sleep(1);
                }
                else
                {
                    Console.WriteLine("<FAIL> HidSmbus_WriteRequest@Rtd2188WriteDateToFlash");
                    return false;
                }
            }

            // 0xb2 goes to 0x6f after all the data. Bit 5 of 0x6f is then polled up to 5 times 1
            // ms apart, and only here does a wait timeout make the method return false.
            if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6f, 0xb2 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
            {
                if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x20) != 0)
                {
                    int retryCount;
                    for (retryCount = 5; retryCount > 0; retryCount--)
                    {
                        Thread.Sleep(1);
                        if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x20) == 0)
                            break;
                    }
                    if (retryCount == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Programs one image part. 0x6D gets 0x02, 0x71 gets 0xFF and 0x64 to 0x66 get start; then
        /// each page streams 256 bytes from data to 0x70 in 60-byte chunks and ends with 0xb2 to
        /// 0x6f. Afterwards Rtd2188CheckCRC from start to end must equal crc, or it returns false.
        /// Rules: start should have its low 16 bits at 0, as every PartStartAddress from
        /// LoadImageFile does, since later pages rewrite only 0x64 and 0x65; and data must hold
        /// stepCnt * 256 bytes, since every page reads a full 256.
        /// </summary>
        private bool Rtd2188WriteBlockDateToFlash(UInt32 start, byte[] data, UInt32 numBytesToWrite, byte crc)
        {
            byte startH = (byte)((start & 0xFF0000) >> 16);
            byte startM = (byte)((start & 0x00FF00) >> 8);
            byte startL = (byte)(start & 0x0000FF);
            byte calc_crc;
            UInt32 dataCnt = 0;
            // end is inclusive, because numBytesToWrite is the offset of the last byte. For a part
            // from 0x20000 whose last data byte sits at 0x21232, end is 0x21232, which matches the
            // CRC8 that LoadImageFile took over 0x1233 bytes.
            UInt32 end = start + numBytesToWrite;
            // Data goes out in 256-byte pages. numBytesToWrite is the last offset, so the page
            // that holds it is counted too. For example, 0x1233 gives 19 pages and 0x7100 gives
            // 0x72.
            UInt16 stepCnt = (UInt16)(numBytesToWrite / 256 + 1);
            UInt16 cycle, data_sent;
            byte[] write_buf = new byte[61];
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6D, 0x02 }, 2);
            // 0xFF is 256 minus one, in the count-minus-one form Rtd2188WriteDateToFlash also
            // uses, so each page is 256 bytes.
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x71, 0xFF }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startH }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, startM }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x66, startL }, 2);
            for (cycle = 0; cycle < stepCnt; cycle++)
            {
                // Page 0 uses the address written before the loop. Each later page rewrites only
                // 0x64 and sets 0x65 to the page number; e.g. start 0x20000 and cycle 5 give 0x02
                // and 0x05. 0x66 is not written again.
                if (cycle != 0)
                {
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x64, startH }, 2);
                    CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x65, (byte)(cycle) }, 2);
                }
                // Waits on bit 0 of 0x6f for up to 5 ms, adds 5 ms more on timeout, then always
                // sleeps another 5 ms before sending, so each page costs at least 5 ms of sleep.
                if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x01) != 0)
                {
                    int retryCount;
                    for (retryCount = 5; retryCount > 0; retryCount--)
                    {
                        Thread.Sleep(1);
                        if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x01) == 0)
                            break;
                    }
                    if (retryCount == 0)
                        Thread.Sleep(5);
                }
                Thread.Sleep(5);
                byte i = 0;
                // A page is four 61-byte writes of 60 bytes each, then a 17-byte write for the
                // last 16 bytes. dataCnt carries on across pages, so page n reads from data[n *
                // 256] onward.
                for (data_sent = 0; data_sent < 256; data_sent++)
                {
                    write_buf[i + 1] = data[dataCnt];
                    i++;
                    dataCnt++;
                    if (i == 60)
                    {
                        i = 0;
                        write_buf[0] = 0x70;
                        if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, write_buf, 61) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                        {
                            int retryCountTransferStatus;
                            for (retryCountTransferStatus = 5; retryCountTransferStatus > 0; retryCountTransferStatus--)
                            {
                                if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                {
                                    byte statusCode = 0;
                                    byte detail = 0;
                                    ushort numRetries = 0;
                                    ushort bytesRead = 0;
                                    if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref statusCode, ref detail, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                    {
                                        // A COMPLETE or IDLE status from the bridge ends the
                                        // wait. Any other status retries the status query up to 5
                                        // times.
                                        if (statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE || statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                            break;
                                    }
                                    else
                                        Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteBlockDateToFlash");
                                }
                                else
                                    Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteBlockDateToFlash");
                            }
                            if (retryCountTransferStatus == 0)
                                Thread.Sleep(1);
                        }
                        else
                        {
                            // A failed chunk write is retried once after 5 ms, and a second
                            // failure aborts the part; on this retry path no transfer status is
                            // polled.
                            Thread.Sleep(5);
                            if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, write_buf, 61) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                Console.WriteLine("<FAIL> HidSmbus_WriteRequest@Rtd2188WriteBlockDateToFlash.");
                                return false;
                            }
                        }
                    }
                }
                // Sends the 16 bytes left over from the page; i++ adds the register byte, giving a
                // 17-byte write.
                if (i > 0)
                {
                    write_buf[0] = 0x70;
                    i++;
                    if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, write_buf, i) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                    {
                        int retryCountTransfer;
                        for (retryCountTransfer = 5; retryCountTransfer > 0; retryCountTransfer--)
                        {
                            if (CP2112_DLL.HidSmbus_TransferStatusRequest(connectedDevice) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                            {
                                byte statusCode = 0;
                                byte detail = 0;
                                ushort numRetries = 0;
                                ushort bytesRead = 0;
                                if (CP2112_DLL.HidSmbus_GetTransferStatusResponse(connectedDevice, ref statusCode, ref detail, ref numRetries, ref bytesRead) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                                {
                                    if (statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_COMPLETE || statusCode == CP2112_DLL.HID_SMBUS_S0.HID_SMBUS_S0_IDLE)
                                        break;
                                }
                                else
                                    Console.WriteLine("<FAIL> HidSmbus_GetTransferStatusResponse@Rtd2188WriteDateToFlash");
                            }
                            else
                                Console.WriteLine("<FAIL> HidSmbus_TransferStatusRequest@Rtd2188WriteDateToFlash");
                        }
                        if (retryCountTransfer == 0)
                            Thread.Sleep(1);
                    }
                }
                // Closes the page as Rtd2188WriteDateToFlash does, except that a timeout on bit 5
                // only logs a warning and waits 10 ms. The loop then goes on to the next page, and
                // the CRC check at the end decides the result.
                if (CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6f, 0xb2 }, 2) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                {
                    if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x20) != 0)
                    {
                        int retryCount;
                        for (retryCount = 5; retryCount > 0; retryCount--)
                        {
                            Thread.Sleep(1);
                            if ((AddressRead(rtd2188_i2c, new byte[] { 0x6f }, 1)[0] & 0x20) == 0)
                                break;
                        }
                        if (retryCount == 0)
                        {
                            Console.WriteLine("<WARN> TIMEOUT:EMPTY@Rtd2188WriteDateToFlash");
                            Thread.Sleep(10);
                        }
                    }
                }
            }
            // Checked once over the whole part after all its pages; the log prints crc as crc_sw
            // and the device's value as crc_hw.
            calc_crc = Rtd2188CheckCRC(start, end);
            if (calc_crc != crc)
            {
                Console.WriteLine("<ERR> start={0:X5}, end={1:X5}, CRC not matched, crc_sw={2:X2}, crc_hw={3:X2}.",start,end,crc,calc_crc);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes req, then reads bytes2read bytes, capped at 512, collecting the bridge's
        /// responses of up to 61 bytes each. A failed response (a timeout, say) ends the read and
        /// any exception is swallowed, so the bytes not read stay 0.
        /// </summary>
        private byte[] AddressRead(byte slaveAddress, byte[] req, UInt16 bytes2read)
        {
            if (bytes2read > 512) // data size is too large
                bytes2read = 512;
            byte status = 0;
            byte[] temp = new byte[61];
            byte[] ret = new byte[bytes2read];

            try
            {
                // Writes req as the register to read from, requests bytes2read bytes and forces
                // the bridge to send them, since auto read response is off; the results of these
                // two calls are not checked.
                CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, slaveAddress, bytes2read, 1, req);
                CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, bytes2read);

                // offset advances by each response's count; e.g. a 256-byte read can arrive as
                // responses of 61, 61, 61, 61 and 12 bytes, and the bounds check keeps any
                // response from writing past ret.
                for (UInt16 offset = 0; offset < bytes2read; )
                {
                    byte numBytesRead = 0;
                    if (CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref status, temp, 61, ref numBytesRead) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                        break;
                    for (int i = 0; i < numBytesRead; i++)
                    {
                        int idx = offset + i;
                        if (0 <= idx && idx < bytes2read)
                            ret[idx] = temp[i];
                    }
                    offset += numBytesRead;
                }
            }
            catch
            { }
            return ret;
        }
                
        /// <summary>
        /// True only when the query succeeds and reports 1; a failed query reads as closed.
        /// </summary>
        private bool isOpen()
        {
            int opened = 0;
            return (CP2112_DLL.HidSmbus_IsOpened(connectedDevice, ref opened) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS && opened == 1);
        }

        /// <summary>
        /// Counts bridges with vid/pid without opening one. A failed count returns 0, the same as
        /// no bridge, so callers cannot tell the two apart.
        /// </summary>
        public uint CheckDockConnection()
        {           
            uint pNumDevice = 0;
            if (CP2112_DLL.HidSmbus_GetNumDevices(ref pNumDevice, vid, pid) == _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                return pNumDevice;
            else
                return 0;
        }

        /// <summary>
        /// Reads the whole file into memory and splits it into 64 KiB FILEPARTINFO parts, each
        /// pre-filled with 0xFF, so part n covers file offsets from n * 0x10000. Example: a
        /// 0x18000-byte file gives part 0 with all 0x10000 bytes from the file, and part 1 with
        /// 0x8000 file bytes followed by 0xFF. A size that is a multiple of 0x10000 adds no empty
        /// trailing part, and an empty file returns one all-0xFF part whose PartEndAddress and crc
        /// stay 0. Errors opening the file are not caught here and reach the caller.
        /// </summary>
        public List<FILEPARTINFO> LoadImageFile(string image)
        {
            List<FILEPARTINFO> FileListBuf = new List<FILEPARTINFO>();
            FileStream infileBuf = new FileStream(image, FileMode.Open, FileAccess.Read);
            BinaryReader binRead = new BinaryReader(infileBuf);
            int fileImageTotalSize = (int)infileBuf.Length;

            Console.WriteLine("<INFO> Image load:{0}.", image);
            // The progress counters are reset on every load, so they describe the last image
            // loaded.
            totalProgPage = (UInt16)(fileImageTotalSize / 256);
            curProgPage = 0;
            percentPerPage = (UInt16)(totalProgPage / 100);

            // ReadBytes with the full length takes the file in one call, and the stream is closed
            // before any parsing.
            byte[] BinBuf = binRead.ReadBytes(fileImageTotalSize);
            infileBuf.Close();
            int BinCnt = 0;
            FILEPARTINFO FilePartBuf = new FILEPARTINFO();
            FilePartBuf.PartStartAddress = 0; FilePartBuf.PartEndAddress = 0;
            FilePartBuf.PartSize = 0x10000;
            FilePartBuf.PartData = new byte[0x10000];
            for (int i = 0; i < 0x10000; i++)
                FilePartBuf.PartData[i] = 0xff;
            FileListBuf.Add(FilePartBuf);
            for(int fileCnt=0; fileCnt<fileImageTotalSize;fileCnt++)
            {
                FileListBuf[FileListBuf.Count - 1].PartData[BinCnt] = BinBuf[fileCnt];
                BinCnt++;
                // A part is closed when it fills completely or when the file ends, so a last,
                // partial part gets its PartEndAddress and crc too.
                if (BinCnt == 0x10000 || fileCnt == (fileImageTotalSize - 1))
                {
                    UInt32 endAddr;
                    // Scans back from the top of the part to the last byte that is not 0xFF, so
                    // trailing erased space is neither written nor included in the CRC. A part
                    // that is all 0xFF stops at 0.
                    for (endAddr = 0xFFFF; endAddr > 0; endAddr--)
                    {
                        if (FileListBuf[FileListBuf.Count - 1].PartData[endAddr] != 0xFF)
                            break;
                    }
                    // PartEndAddress is absolute, and crc covers offsets 0 to endAddr. In part 1
                    // (start 0x10000), a last non-0xFF byte at 0x1232 gives PartEndAddress 0x11232
                    // and CRC8 over 0x1233 bytes. A part that is all 0xFF gets PartEndAddress
                    // equal to its start and CRC8 over one 0xFF byte.
                    FileListBuf[FileListBuf.Count - 1].PartEndAddress = FileListBuf[FileListBuf.Count - 1].PartStartAddress + endAddr;
                    FileListBuf[FileListBuf.Count - 1].crc = CRC8(FileListBuf[FileListBuf.Count - 1].PartData, endAddr + 1);
                    // A new part starts only after a full part that is not the file's end; its
                    // start is the previous start plus 0x10000, and BinCnt restarts at 0.
                    if (fileCnt != (fileImageTotalSize - 1))
                    {
                        FilePartBuf = new FILEPARTINFO();
                        FilePartBuf.PartStartAddress = FileListBuf[FileListBuf.Count - 1].PartStartAddress + 0x10000;
                        FilePartBuf.PartData = new byte[0x10000];
                        for (int i = 0; i < 0x10000; i++)
                            FilePartBuf.PartData[i] = 0xff;
                        FileListBuf.Add(FilePartBuf);
                        BinCnt = 0;
                    }	
                }
            }
            Console.WriteLine("<INFO> Image load is done.");
            return FileListBuf;
        }
		
        /// <summary>
        /// Runs the full update and returns a Program status code; every failure after the bridge
        /// is opened closes it before returning. An empty path returns PROG_ST_WRONG_IMAGE, and the
        /// image is loaded before the bridge is opened, so a bad file fails before any device
        /// access. On success it returns the value from openCp2112Device, which is 0 on that path.
        /// </summary>
        public int Rtd2188Update(string image, bool isFW1)
        {
            int ret = 0;

			if(image == string.Empty)
			{
				return Program.PROG_ST_WRONG_IMAGE;
			}
			List<FILEPARTINFO> FileListBuf = LoadImageFile(image);
			// Any nonzero status from openCp2112Device is returned as is.
			ret = openCp2112Device();
			if (ret != 0)
			    return ret;
            Console.WriteLine("<INFO> Opened device, start progress.");
            // A failed first attempt is retried once, and the bridge is closed after the second
            // failure.
            if (!Rtd2188EnterIsp(isFW1))
            {
                Console.WriteLine("<WARN> enter ISP mode again.");
                // The second attempt selects the same mux channel as the first.
                if (!Rtd2188EnterIsp(isFW1))
                {
                    Console.WriteLine("<ERR> Cannot enter ISP mode.");
                    CP2112_DLL.HidSmbus_Close(connectedDevice);
                    return Program.PROG_ST_FAIL_UPDATE_ISP;
                }
            }
            else
                Console.WriteLine("<INFO> enter ISP mode.");
            // These four steps run in this order with their results unchecked; flash_id is only
            // logged.
            Rtd2188SetDefaultValue();
            byte[] flash_id = Rtd2188DetectFlashType();
            if (flash_id.Length == 4)
                Console.WriteLine("<INFO> Flash MID={0:X2}, TypeID={1:X2}, CapacityID={2:X2}, DeviceID={3:X2} .",
                    flash_id[0], flash_id[1], flash_id[2], flash_id[3]);
            Rtd2188ConfigureGPIO();
            Rtd2188ControlSoftwareWP(true);
            
            // Bank 0 is erased before the loop and before any other bank, which is why the loop
            // skips its erase.
            if (!Rtd2188EraseBank(0))
            {
                Console.WriteLine("<ERR> Erase Bank0 failed (boot flag).");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_FAIL_UPDATE_ERASE;
            }
            Console.WriteLine("<INFO> Erase Bank0 .");
            // Parts run from the last down to part 0, so bank 0 is programmed after every higher
            // bank. Part i goes to bank i; the (byte)i cast in the erase keeps this to 256 parts,
            // a 16 MiB image.
            for (int i=FileListBuf.Count-1;i>=0;i--)
            {
                uint PageAddr = (uint)(i<<16);
                if (i != 0)
                {
                    if (!Rtd2188EraseBank((byte)i))
                    {
                        Console.WriteLine("<ERR> Erase Bank={0} failed.", i);
                        CP2112_DLL.HidSmbus_Close(connectedDevice);
                        return Program.PROG_ST_FAIL_UPDATE_ERASE;
                    }
                    Console.WriteLine("<INFO> Erase Bank{0}-{1:X5}.",i,PageAddr);
                }
                // writeByteBuf is the offset of the part's last non-0xFF byte, which
                // Rtd2188WriteBlockDateToFlash treats as the last offset to cover; e.g. 0x1232
                // gives 19 pages and a CRC range ending at PartEndAddress.
                UInt32 writeByteBuf = FileListBuf[i].PartEndAddress - FileListBuf[i].PartStartAddress;
                if (!Rtd2188WriteBlockDateToFlash(FileListBuf[i].PartStartAddress , FileListBuf[i].PartData, writeByteBuf,FileListBuf[i].crc))
                {
                    Console.WriteLine("<ERR> Program Bank={0}, WriteBytes={1:X} failed.", i, writeByteBuf);
                    CP2112_DLL.HidSmbus_Close(connectedDevice);
                    return Program.PROG_ST_FAIL_UPDATE_PROG_DATA;
                }
                Console.WriteLine("<INFO> Program Bank{0} -Start:{1:X5},WriteBytes:{2:X}.",i, PageAddr,writeByteBuf);
            }
			// The bytes 0x55, 0xAA go to 0x7000 in bank 0 only after every bank is programmed; the
			// device's CRC over 0x7000 to 0x7001 must then equal CRC8 over the same two bytes.
			byte[] bootflag = new byte[2];
			bootflag[0] = 0x55;
			bootflag[1] = 0xaa;
            if (!Rtd2188WriteDateToFlash(0x7000, bootflag, bootflag.Length))
            {
                Console.WriteLine("<ERR> Update bootflag (0x55AA) failed.");
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_FAIL_UPDATE_PROG_FLAG;
            }
            byte crc1 = Rtd2188CheckCRC(0x7000,0x7001);
            byte crc2 = CRC8(bootflag, 2);
            if (crc1 != crc2)
            {
                Console.WriteLine("<INFO> CRC not match SW={0:X2}, HW={1:X2}.",crc2,crc1);
                CP2112_DLL.HidSmbus_Close(connectedDevice);
                return Program.PROG_ST_FAIL_UPDATE_PROG_CRC;
            }
            // Reads back and prints 16 bytes from 0x7000 for the log only; the result is not
            // compared.
            var fw = Rtd2188ReadDateFromFlash(0x7000, 16);
            Console.WriteLine(" 0x7000 Data:");
            for (byte k = 0; k < 16; k++)
                Console.Write(" {0:X2} ", fw[k]);
            Console.WriteLine("");
            // Runs with false after the flag checks, then resets the device and closes the bridge;
            // a failed close only warns, and ret is still returned.
            Rtd2188ControlSoftwareWP(false);
            Rtd2188Reset();
            if (CP2112_DLL.HidSmbus_Close(connectedDevice) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                Console.WriteLine("<WARN> device closed not success.");

			return ret;
		}
        
		/// <summary>
		/// Reads a 16-bit value and returns it in fwVerStr as uppercase hex without leading zeros;
		/// e.g. high byte 0x01 and low byte 0x23 give "123". It opens the bridge, writes the same
		/// selector pair to mux_i2c as Rtd2188EnterIsp and writes 0x81 to 0x6f. It then reads index
		/// 0x04 for the high byte and 0x07 for the low byte through the 0xf4/0xf5 pair, discarding
		/// the other reads. It calls the bridge library directly instead of AddressRead and returns
		/// the openCp2112Device status.
		/// </summary>
		public int read_version(ref string fwVerStr, bool isFW1)
        {
            UInt16 verBuf = 0;
            int ret = 0;
            byte bytesRead = 0;
            byte statusVal = 0;
            byte[] readBuf = new byte[61];

            ret = openCp2112Device();
            if (ret != 0)
                return ret;

            if (isFW1)
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 0x04, 0x04 }, 2);
            else
                CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, mux_i2c, new byte[] { 0x05, 0x05 }, 2);

            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0x6f, 0x81 }, 2);
            CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 1, 1, new byte[] { 0x6f });
            CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 1);
            CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref statusVal, readBuf, 61, ref bytesRead);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x9f }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf5, 0x00 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x03 }, 2);
            CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 1, 1, new byte[] { 0xf5 });
            CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 1);
            CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref statusVal, readBuf, 61, ref bytesRead);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x04 }, 2);
            CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 1, 1, new byte[] { 0xf5 });
            CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 1);
            CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref statusVal, readBuf, 61, ref bytesRead);
            // bytesRead is the byte count of the last response, so a value of 1 means readBuf[0] is
            // valid.
            if (bytesRead == 1)
                verBuf = (UInt16)(readBuf[0] << 8);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xf4, 0x07 }, 2);
            CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 1, 1, new byte[] { 0xf5 });
            CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 1);
            CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref statusVal, readBuf, 61, ref bytesRead);
            // A low-byte read that does not return exactly one byte leaves the low byte 0; if both
            // reads fail, the string is "0".
            if (bytesRead == 1)
                verBuf |= readBuf[0];
            // 0xee is read and its value discarded, then 0x46 is written to it twice before the
            // bridge is closed.
            CP2112_DLL.HidSmbus_AddressReadRequest(connectedDevice, rtd2188_i2c, 1, 1, new byte[] { 0xee });
            CP2112_DLL.HidSmbus_ForceReadResponse(connectedDevice, 1);
            CP2112_DLL.HidSmbus_GetReadResponse(connectedDevice, ref statusVal, readBuf, 61, ref bytesRead);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xee, 0x46 }, 2);
            CP2112_DLL.HidSmbus_WriteRequest(connectedDevice, rtd2188_i2c, new byte[] { 0xee, 0x46 }, 2);
            fwVerStr = verBuf.ToString("X");
            if (CP2112_DLL.HidSmbus_Close(connectedDevice) != _USBXPRESS_RESULT.USB_XPRESS_SUCCESS)
                Console.WriteLine("<WARN> device closed not success.");
            return ret;
        }

    }
}
