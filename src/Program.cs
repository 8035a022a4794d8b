/*
 * Entry point for a Realtek RTD2188 firmware updater that picks a mode from the arguments. With no
 * arguments it shows the Form1 window. With arguments it runs the command-line updater and returns
 * its status as the process exit code. The window that had focus at startup decides both which
 * window is hidden in GUI mode and which console the command-line output goes to.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Timers;
using System.Windows.Forms;

namespace RTD2188_UPDATER
{
    static class Program
    {

        /// <summary>
        /// Status codes run from 0 to 15, and Main returns one of them as the exit code.
        /// PROG_ST_SUCCESS is the only one set here; the rest come back from Rtd2188CliUpdate.
        /// </summary>
        public const Int32 PROG_ST_SUCCESS = 0;
        public const Int32 PROG_ST_WRONG_PARA_INPUTS = 1;
        public const Int32 PROG_ST_WRONG_IMAGE = 2;
        public const Int32 PROG_ST_FWIMAGE1_INVALID = 3;
        public const Int32 PROG_ST_FWIMAGE2_INVALID = 4;
        public const Int32 PROG_ST_NOT_FOUND_DUT = 5;
        public const Int32 PROG_ST_CP2112_NO_DEV = 6;
        public const Int32 PROG_ST_CP2112_MULT_DEV = 7;
        public const Int32 PROG_ST_CP2112_FAIL_OPEN = 8;
        public const Int32 PROG_ST_CP2112_FAIL_CLOSE = 9;
        public const Int32 PROG_ST_CP2112_FAIL_CONFIG = 10;
        public const Int32 PROG_ST_FAIL_UPDATE_ISP = 11;
        public const Int32 PROG_ST_FAIL_UPDATE_ERASE = 12;
        public const Int32 PROG_ST_FAIL_UPDATE_PROG_DATA = 13;
        public const Int32 PROG_ST_FAIL_UPDATE_PROG_CRC = 14;
        public const Int32 PROG_ST_FAIL_UPDATE_PROG_FLAG = 15;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool FreeConsole();

        [DllImportAttribute("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static Int32 Main(string[] args)
        {
            Int32 processID;
            // This is read before any form or console exists, so it belongs to whichever process
            // had focus when the program started.
            var handle = GetForegroundWindow();
            // 아래와 같은 방식으로 ProcessID 를 가져온다. 
            GetWindowThreadProcessId(handle, out processID);
            var foregroundProcess = Process.GetProcessById(processID);
            Int32 progState = PROG_ST_SUCCESS;

            // On the GUI path progState is never changed, so the exit code is always 0.
            if (args.Length == 0) //Run GUI
            {
                // Passing 0 (SW_HIDE) hides the main window of whichever process owned the
                // foreground window at startup, so the window that launched the program disappears
                // while the form runs. 5 (SW_SHOW) shows it again once the form has closed.
                ShowWindow(foregroundProcess.MainWindowHandle, 0);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                ShowWindow(foregroundProcess.MainWindowHandle, 5);
            }
            else //Run CLI
            {
                RTD2188_CLI rtdCli = new RTD2188_CLI();

                // The name check is exact and case-sensitive, so only a process named "cmd" has
                // its console reused. PowerShell or Explorer, for example, gets a new console from
                // AllocConsole instead.
                if (foregroundProcess.ProcessName == "cmd")
                {
                    AttachConsole(foregroundProcess.Id);
                    Console.WriteLine("");

                    progState =  rtdCli.Rtd2188CliUpdate(args);
                }

                else
                {
                    AllocConsole();
                    Console.WriteLine("New Console:");
                    
                    progState = rtdCli.Rtd2188CliUpdate(args);
                }

                // This detaches from the console on both branches, whether it was attached or
                // newly allocated, before the status is returned.
                FreeConsole();

            }
            return progState;
        }
    }
}
