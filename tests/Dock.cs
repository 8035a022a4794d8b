using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RTD2188_UPDATER.Tests
{
    /// <summary>
    /// Points the dock stand-in at a new folder and makes images and flash contents for the tests.
    /// </summary>
    static class Dock
    {
        public const int FlashSize = 512 * 1024;
        public static string Dir;

        /// <summary>
        /// A new folder for both chips' flash, the number of docks, and the chip (1 or 2) that does
        /// not answer on the bus, 0 for none.
        /// </summary>
        public static void Attach(int docks = 1, int silent = 0)
        {
            Dir = Path.Combine(Path.GetTempPath(), "rtd2188-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("CP2112_STUB_DIR", Dir);
            Environment.SetEnvironmentVariable("CP2112_STUB_DOCKS", docks.ToString());
            Environment.SetEnvironmentVariable("CP2112_STUB_SILENT", silent.ToString());
        }

        /// <summary>
        /// An image of the given size with varied data, the tag at 0x7000 and the version at 0x7005.
        /// </summary>
        public static byte[] Image(int size, int version, bool tagged = true)
        {
            var image = new byte[size];
            new Random(size + version).NextBytes(image);
            image[0x7000] = (byte)(tagged ? 0x55 : 0x00);
            image[0x7001] = (byte)(tagged ? 0xAA : 0x00);
            image[0x7005] = (byte)(version >> 8);
            image[0x7006] = (byte)version;
            return image;
        }

        public static string Save(string name, byte[] data)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        public static byte[] Padded(byte[] image)
        {
            var flash = new byte[FlashSize];
            for (int i = 0; i < FlashSize; i++)
                flash[i] = i < image.Length ? image[i] : (byte)0xFF;
            return flash;
        }

        /// <summary>
        /// Writes both chips' flash files: erased, but for each chip's version at 0x7005.
        /// </summary>
        public static void SaveVersions(params int[] versions)
        {
            for (int chip = 1; chip <= versions.Length; chip++)
            {
                byte[] flash = Padded(new byte[0]);
                flash[0x7005] = (byte)(versions[chip - 1] >> 8);
                flash[0x7006] = (byte)versions[chip - 1];
                Save("rtd2188-" + chip + ".bin", flash);
            }
        }

        public static byte[] Flash(int chip)
        {
            return File.ReadAllBytes(Path.Combine(Dir, "rtd2188-" + chip + ".bin"));
        }

        /// <summary>
        /// Runs the command line as Program.Main does and returns its exit code and what it printed.
        /// A run that has not ended within a minute fails the test.
        /// </summary>
        public static int Cli(out string output, params string[] args)
        {
            var writer = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(writer);
            try
            {
                var run = Task.Run(() => new RTD2188_CLI().Rtd2188CliUpdate(args));
                Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "the command line hangs");
                return run.Result;
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }
    }

    public static class Images
    {
        /// <summary>
        /// Images that are not whole 64 KiB banks of data: 40 KiB, a 128 KiB image whose second
        /// bank is all 0xFF, and one whose last byte that is not 0xFF is at 0x7100.
        /// </summary>
        public static TheoryData<byte[]> OtherSizes()
        {
            byte[] blankSecondBank = Dock.Image(0x20000, 0x0102);
            for (int i = 0x10000; i < 0x20000; i++)
                blankSecondBank[i] = 0xFF;
            byte[] endsAtPageStart = Dock.Image(0x10000, 0x0103);
            for (int i = 0x7101; i < 0x10000; i++)
                endsAtPageStart[i] = 0xFF;
            endsAtPageStart[0x7100] = 0x00;
            return new TheoryData<byte[]> { Dock.Image(40 * 1024, 0x0101), blankSecondBank, endsAtPageStart };
        }
    }
}
