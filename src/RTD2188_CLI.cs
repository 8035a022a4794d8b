/*
 * Parses command-line options to read firmware versions and update two firmware images on a dock.
 * Rtd2188CliUpdate first checks every argument, uses GetParameters to pull out option values, and
 * checks each named image file with RTD2188_ValidateImage before any device is touched. A positive
 * result from that stage prints the help text instead of reaching the device. Otherwise it
 * requires exactly one connected dock, then runs the version read, the FW1 update and the FW2
 * update in that order through the shared rtd2188_api instance, returning a Program status code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace RTD2188_UPDATER
{
    class RTD2188_CLI
    {
        /// <summary>
        /// One API object per CLI instance, used for the dock check, the version reads and both
        /// updates.
        /// </summary>
        RTD2188_API rtd2188_api = new RTD2188_API();
        /// <summary>
        /// Matches the option case-insensitively and acts only on its first occurrence. If the
        /// option is absent, it returns false and leaves parameter unchanged. A null parameter
        /// makes this a presence-only test that never writes a value. For example, {"-f1","a.bin"}
        /// with option "-F1" gives "a.bin" and true, while {"-f1","-v"} gives "" and true.
        /// </summary>
        public static bool GetParameters(string[] args, string option, ref string parameter)
        {
            for (int ii = 0; ii < args.Length; ii++)
            {
                if (args[ii].ToLower() == option.ToLower())
                {
                    if (parameter != null)
                    {
                        // The next argument counts as the value only if it exists and does not
                        // start with '-'. Otherwise the option is reported as found with an empty
                        // value. An empty next argument is taken as that empty value.
                        if ((args.Length > (ii + 1)) && !args[ii + 1].StartsWith("-"))
                        {
                            parameter = args[ii + 1];
                        }
                        else
                        {
                            parameter = "";
                        }
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        static string GetAssemblyVer()
        {
            Version rtd2188Ver = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}.{2}.{3}", rtd2188Ver.Major, rtd2188Ver.Minor, rtd2188Ver.Build, rtd2188Ver.Revision);
        }
        void ShowHelp()
        {
            string aName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            System.Console.WriteLine("{0} [-v] [-f1 FW1_IMAGE.BIN] [-f2 FW2_IMAGE.BIN] ", aName);
            System.Console.WriteLine("Tool Version: {0} ", GetAssemblyVer());
            System.Console.WriteLine("Options usaage:");
            System.Console.WriteLine("  -v  : Get FW version.");
            System.Console.WriteLine("  -f1 : update FW1 (2port) FW");
            System.Console.WriteLine("  -f2 : update FW2 (3port) FW");
            System.Console.WriteLine("If no any option, it run in GUI mode.");
        }
        bool RTD2188_ValidateImage(string image)
        {
            // The tag and version are read at fixed offsets from 0x7000. A file shorter than
            // 0x7007 bytes has a wrong tag.
            const int OFFSET = 0x7000;
            // The whole file is read into memory in one call.
            FileStream infilestream = File.Open(image, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] img = new BinaryReader(infilestream).ReadBytes((int)(infilestream.Length));
            infilestream.Close();
            if (img.Length < OFFSET + 7 || img[OFFSET] != 0x55 || img[OFFSET + 1] != 0xAA)
            {
                System.Console.WriteLine("<ERR> Wrong TAG.");
                return false;
            }
            // The version is built big-endian from the bytes at 0x7005 and 0x7006. Bytes 0x01 and
            // 0x23 give 0x123, printed in lowercase hex without leading zeros as "123".
            int version = img[OFFSET + 5] << 8 | img[OFFSET + 6];
            System.Console.WriteLine("<Ver> {0}", version.ToString("x"));

            return true;
        }
        /// <summary>
        /// Returns the last status code written to result. Parsing and validation errors stop all
        /// device access, but a device-stage failure still lets the remaining steps run.
        /// </summary>
        public int Rtd2188CliUpdate(string[] args)
        {
            int result = Program.PROG_ST_SUCCESS;
            bool isReadVersion = false;
            bool isUpdateFw1 = false;
            bool isUpdateFw2 = false;
            string fw1_image = "";
            string fw2_image = "";
            string readVersion = null;
            // Rejects any token that is not a known option, using ii++ to skip the value after -f1
            // or -f2. This switch is case-sensitive, unlike GetParameters, so "-V" is flagged as a
            // wrong input here. A trailing "-f1" with no value just ends the loop.
            for (int ii = 0; ii < args.Length; ii++)
            {
                switch (args[ii])
                {
                    case "-v":      // read version
                        break;
                    case "-f1":
                        ii++;
                        break;
                    case "-f2":
                        ii++;
                        break;
                    default:
                        result = Program.PROG_ST_WRONG_PARA_INPUTS;
                        break;
                }
            }
            // readVersion stays null, so this call only tests whether "-v" is present.
            if (GetParameters(args, "-v", ref readVersion))
            {
                Console.WriteLine("<GetFwVersion>");
                isReadVersion = true;
            }
            // When "-f1" has no value, fw1_image becomes "". File.Exists is false for that, so it
            // is reported as a missing image.
            if (GetParameters(args, "-f1", ref fw1_image))
            {
                Console.WriteLine("<Input FW1 image: {0}>", fw1_image);
                if (File.Exists(fw1_image))
                {
                    if (RTD2188_ValidateImage(fw1_image))
                    {
                        isUpdateFw1 = true;
                    }
                    else
                    {
                        System.Console.WriteLine("<ERR> Invalidate FW-{0}", fw1_image);
                        isUpdateFw2 = false;
                        result = Program.PROG_ST_FWIMAGE1_INVALID;
                    }
                }
                else
                {
                    System.Console.WriteLine("<ERR> cannot find image of {0}.", fw1_image);
                    result = Program.PROG_ST_WRONG_IMAGE;
                }
            }
            if (GetParameters(args, "-f2", ref fw2_image))
            {
                Console.WriteLine("<Input FW2 image: {0}>", fw2_image);
                if (File.Exists(fw2_image))
                {
                    if (RTD2188_ValidateImage(fw2_image))
                    {
                        isUpdateFw2 = true;
                    }
                    else
                    {
                        System.Console.WriteLine("<ERR> Invalidate FW-{0}", fw2_image);
                        isUpdateFw2 = false;
                        result = Program.PROG_ST_FWIMAGE2_INVALID;
                    }
                }
                else
                {
                    System.Console.WriteLine("<ERR> cannot find image of {0}.", fw2_image);
                    result = Program.PROG_ST_WRONG_IMAGE;
                }
            }
            // Any positive code from the argument scan or image checks reaches this branch. The
            // help text is shown and the dock is never opened.
            if (result > 0)
            {
                ShowHelp();
            }
            else
            {
                // The dock count decides the path: zero and more than one each give their own
                // error code. Only exactly one dock lets the update proceed.
                uint dockNums = rtd2188_api.CheckDockConnection();
                if (dockNums == 0)
                {
                    result = Program.PROG_ST_CP2112_NO_DEV;
                    System.Console.WriteLine("<ERR> Not found dock, please make sure dock connected.");
                }
                else if (dockNums > 1)
                {
                    result = Program.PROG_ST_CP2112_MULT_DEV;
                    System.Console.WriteLine("<WARN> Please make sure only one dock connected({0}).", dockNums);
                }
                else
                {
                    // The start time is kept so the total elapsed time can be printed after all
                    // steps.
                    DateTime t1 = DateTime.Now;
                    System.Console.WriteLine("START Time: {0}", t1.ToString("yyyy-MM-dd HH:mm:ss")); //记录开始时间
                    System.Console.WriteLine("Tool Version: {0} ", GetAssemblyVer());
                    if (isReadVersion)
                    {
                        {
                            string version1 = "";
                            string version2 = "";
                            // The boolean selects FW1 (true) or FW2 (false), matching the labels
                            // printed below.
                            rtd2188_api.read_version(ref version1, true);
                            rtd2188_api.read_version(ref version2, false);
                            System.Console.WriteLine("[READ FW VERSION]");
                            System.Console.WriteLine("RTD2188 FW1 version: {0}", version1);
                            System.Console.WriteLine("RTD2188 FW2 version: {0}", version2);
                        }
                    }
                    if (isUpdateFw1)
                    {
                        // A 100 ms pause separates back-to-back device operations. It is added
                        // only when a version read came first.
                        if (isReadVersion)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        System.Console.WriteLine("");
                        System.Console.WriteLine("[UPDATE FW1] image: {0}", fw1_image);
                        // A failed FW1 update keeps its code in result, even if FW2 then succeeds.
                        result = rtd2188_api.Rtd2188Update(fw1_image, true);
                        if (result == 0)
                        {
                            System.Console.WriteLine("[UPDATE FW1] Completed");
                        }
                        else
                        {
                            System.Console.WriteLine("[UPDATE FW1] Failed");
                        }
                    }
                    if (isUpdateFw2)
                    {
                        // The same 100 ms pause is added only when an FW1 update ran just before.
                        if (isUpdateFw1)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        System.Console.WriteLine("");
                        System.Console.WriteLine("[UPDATE FW2] image: {0}", fw2_image);
                        // FW2's code is kept in its own variable so a successful FW2 update does
                        // not overwrite an earlier FW1 failure. Only an FW2 failure replaces
                        // result.
                        int fw2Result = rtd2188_api.Rtd2188Update(fw2_image, false);
                        if (fw2Result == 0)
                        {
                            System.Console.WriteLine("[UPDATE FW2] Completed");
                        }
                        else
                        {
                            System.Console.WriteLine("[UPDATE FW2] Failed");
                            result = fw2Result;
                        }
                    }
                    DateTime t2 = DateTime.Now;
                    TimeSpan ts = t2.Subtract(t1);
                    // "mm':'ss" prints only the minutes and seconds components, so a run longer
                    // than an hour shows no hours.
                    System.Console.WriteLine("Total update time: {0}", ts.ToString("mm':'ss"));
                }
            }
            // Returns the first failing parse, validation or dock code, or the outcome of the
            // update steps.
            return result;
        }
    }
}
