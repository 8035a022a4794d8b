using System.IO;
using Xunit;

namespace RTD2188_UPDATER.Tests
{
    public class CliTests
    {
        public CliTests()
        {
            Dock.Attach();
        }

        [Fact]
        public void VersionIsReadFromBothChipsFlash()
        {
            // The version bytes land at 0x7005 and 0x7006 of each erased flash file; 0x0567 is
            // expected to print as "567", without a leading zero.
            Dock.SaveVersions(0x1234, 0x0567);

            Assert.Equal(0, Dock.Cli(out string output, "-v"));
            Assert.Contains("RTD2188 FW1 version: 1234", output);
            Assert.Contains("RTD2188 FW2 version: 567", output);
        }

        [Fact]
        public void UpdateFlashesBothChipsAndVersionFollows()
        {
            byte[] image1 = Dock.Image(0x10000, 0x1234);
            byte[] image2 = Dock.Image(0x20000, 0x0567);

            Assert.Equal(0, Dock.Cli(out string output, "-f1", Dock.Save("fw1.bin", image1), "-f2", Dock.Save("fw2.bin", image2)));
            // Padded fills everything past the image with 0xFF, so this also checks that nothing
            // beyond the image was written.
            Assert.Equal(Dock.Padded(image1), Dock.Flash(1));
            Assert.Equal(Dock.Padded(image2), Dock.Flash(2));

            Assert.Equal(0, Dock.Cli(out output, "-v"));
            Assert.Contains("RTD2188 FW1 version: 1234", output);
            Assert.Contains("RTD2188 FW2 version: 567", output);
        }
    
        /// <summary>
        /// Codes 1 to 5 come from bad options or images with one dock, 6 from no dock and 7 from
        /// two docks.
        /// </summary>
        [Theory]
        [InlineData(1, 1, "-x")]
        [InlineData(1, 2, "-f1", "missing.bin")]
        [InlineData(1, 2, "-f1", "")]
        [InlineData(1, 3, "-f1", "untagged.bin")]
        [InlineData(1, 3, "-f1", "short.bin")]
        [InlineData(1, 4, "-f2", "untagged.bin")]
        [InlineData(0, 6, "-v")]
        [InlineData(2, 7, "-v")]
        public void ErrorsGiveTheirExitCodes(int docks, int expected, params string[] args)
        {
            Dock.Attach(docks);
            Dock.Save("untagged.bin", Dock.Image(0x10000, 0x1234, tagged: false));
            Dock.Save("short.bin", new byte[100]);
            // Starts at 1 so only the file argument after the option is rooted in the test folder;
            // an empty name is left as it is, so the CLI receives an empty path.
            for (int i = 1; i < args.Length; i++)
                if (args[i] != "")
                    args[i] = Path.Combine(Dock.Dir, args[i]);

            Assert.Equal(expected, Dock.Cli(out string output, args));
            // The usage text is expected with codes below 6 and not with 6 or 7.
            Assert.Equal(expected < 6, output.Contains("Options usaage:"));
        }
    
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ChipThatDoesNotAnswerFailsOnlyItsOwnUpdate(int silent)
        {
            Dock.Attach(1, silent);
            byte[] image1 = Dock.Image(0x10000, 0x1234);
            byte[] image2 = Dock.Image(0x10000, 0x0567);

            Assert.Equal(11, Dock.Cli(out string output, "-f1", Dock.Save("fw1.bin", image1), "-f2", Dock.Save("fw2.bin", image2)));
            Assert.Equal(Dock.Padded(new byte[0]), Dock.Flash(silent));
            // 3 - silent picks the other chip: 1 gives 2 and 2 gives 1.
            Assert.Equal(Dock.Padded(silent == 1 ? image2 : image1), Dock.Flash(3 - silent));
        }

        [Theory]
        [MemberData(nameof(Images.OtherSizes), MemberType = typeof(Images))]
        public void ImagesOfOtherSizesFlash(byte[] image)
        {
            Assert.Equal(0, Dock.Cli(out string output, "-f1", Dock.Save("fw1.bin", image)));
            Assert.Equal(Dock.Padded(image), Dock.Flash(1));
        }
    }
}
