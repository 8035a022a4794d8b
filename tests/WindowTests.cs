using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RTD2188_UPDATER.Tests
{
    public class WindowTests
    {
        public WindowTests()
        {
            Dock.Attach();
        }

        [Fact]
        public void WindowOpensWithToolVersion()
        {
            Window.Run(form =>
            {
                Assert.True(form.Visible);
                // The tool version label is expected to read exactly this text.
                Assert.Equal("Tool Ver: 1.0.0.0", Window.Get<Label>(form, "label_toolVer").Text);
            });
        }

        /// <summary>
        /// With chip 2 silent, its read returns no bytes and its label is expected to show "0"
        /// while chip 1 still shows its version.
        /// </summary>
        [Theory]
        [InlineData(0, "567")]
        [InlineData(2, "0")]
        public void ReadVersionFillsBothLabelsFromFlash(int silent, string version2)
        {
            Dock.Attach(1, silent);
            Dock.SaveVersions(0x1234, 0x0567);

            Window.Run(form =>
            {
                Window.Click(form, "button_readFw_Click");
                Assert.Equal("1234", Window.Get<Label>(form, "label_ver1").Text);
                Assert.Equal(version2, Window.Get<Label>(form, "label_ver2").Text);
            });
        }

        [Fact]
        public void ReadVersionWithoutDockShowsMessage()
        {
            // No dock attached: the message box text is collected by Window's timer, and both
            // version labels keep "NA".
            Dock.Attach(0);
            Window.Run(form =>
            {
                Window.Click(form, "button_readFw_Click");
                Assert.Equal(new[] { "No devices Connected" }, Window.Messages);
                Assert.Equal("NA", Window.Get<Label>(form, "label_ver1").Text);
                Assert.Equal("NA", Window.Get<Label>(form, "label_ver2").Text);
            });
        }

        [Fact]
        public void ChoosingTaggedImagesEnablesUpdate()
        {
            string fw1 = Dock.Save("fw1.bin", Dock.Image(0x10000, 0x1234));
            string fw2 = Dock.Save("fw2.bin", Dock.Image(0x10000, 0x0567));
            Window.Run(form =>
            {
                Window.Choose(form, "button_selectFw1_Click", fw1);
                // The label shows the file name followed by the version from bytes 0x7005 and
                // 0x7006 of the image, and a single valid image is enough to enable Update.
                Assert.Equal("fw1.bin (FW Ver: 1234)", Window.Get<Label>(form, "label_FwImageName1").Text);
                Assert.True(Window.Get<Button>(form, "button_updateFW").Enabled);

                Window.Choose(form, "button_selectFw2_Click", fw2);
                Assert.Equal("fw2.bin (FW Ver: 567)", Window.Get<Label>(form, "label_FwImageName2").Text);
                Assert.Empty(Window.Messages);
            });
        }

        /// <summary>
        /// Each case breaks one of the two tag bytes at 0x7000 and 0x7001 (0x55 and 0xAA) while
        /// keeping the other, for each of the two select buttons.
        /// </summary>
        [Theory]
        [InlineData("button_selectFw1_Click", "label_FwImageName1", 0x55, 0x00)]
        [InlineData("button_selectFw2_Click", "label_FwImageName2", 0x00, 0xAA)]
        public void ChoosingImageWithoutTheTagIsRefused(string handler, string label, byte first, byte second)
        {
            byte[] image = Dock.Image(0x10000, 0x1234);
            image[0x7000] = first;
            image[0x7001] = second;
            string path = Dock.Save("untagged.bin", image);
            Window.Run(form =>
            {
                Window.Choose(form, handler, path);
                Assert.Equal(new[] { "This is invalided FW image." }, Window.Messages);
                // A refused image sets its label to "N/A" and leaves Update disabled.
                Assert.Equal("N/A", Window.Get<Label>(form, label).Text);
                Assert.False(Window.Get<Button>(form, "button_updateFW").Enabled);
            });
        }

        [Fact]
        public void UpdateFlashesBothChipsAndReadVersionFollows()
        {
            byte[] image1 = Dock.Image(0x10000, 0x1234);
            // The second image is 128 KiB, two 64 KiB banks, so chip 2 is written across a bank
            // boundary.
            byte[] image2 = Dock.Image(0x20000, 0x0567);
            string fw1 = Dock.Save("fw1.bin", image1);
            string fw2 = Dock.Save("fw2.bin", image2);
            Window.Run(form =>
            {
                Window.Choose(form, "button_selectFw1_Click", fw1);
                Window.Choose(form, "button_selectFw2_Click", fw2);
                // Window.Update pumps messages until button_readFw is enabled again or a minute
                // has passed, so the assertions after it run once the worker is done.
                Window.Update(form);
                Assert.Equal("OK", Window.Get<Label>(form, "label_done").Text);
                Assert.Equal("Updated FW1,FW2 completed", Window.Get<Label>(form, "label_msg").Text);
                Assert.Equal(Dock.Padded(image1), Dock.Flash(1));
                Assert.Equal(Dock.Padded(image2), Dock.Flash(2));

                Window.Click(form, "button_readFw_Click");
                Assert.Equal("1234", Window.Get<Label>(form, "label_ver1").Text);
                Assert.Equal("567", Window.Get<Label>(form, "label_ver2").Text);
            });
        }

        [Fact]
        public void ChipThatDoesNotAnswerFailsOnlyItsOwnUpdate()
        {
            // Chip 2 does not answer, so only FW1 is expected to succeed and the result reads NG.
            Dock.Attach(1, 2);
            byte[] image1 = Dock.Image(0x10000, 0x1234);
            string fw1 = Dock.Save("fw1.bin", image1);
            string fw2 = Dock.Save("fw2.bin", Dock.Image(0x10000, 0x0567));
            Window.Run(form =>
            {
                Window.Choose(form, "button_selectFw1_Click", fw1);
                Window.Choose(form, "button_selectFw2_Click", fw2);
                Window.Update(form);
                Assert.Equal("NG", Window.Get<Label>(form, "label_done").Text);
                Assert.Equal("Updated FW1 completed, FW2 failed.", Window.Get<Label>(form, "label_msg").Text);
                Assert.Equal(Dock.Padded(image1), Dock.Flash(1));
            });
        }

        [Fact]
        public void ClosingDuringUpdateStopsTheWorker()
        {
            // Two 128 KiB images give the worker plenty to write, so the form is closed while the
            // update is still running.
            string fw1 = Dock.Save("fw1.bin", Dock.Image(0x20000, 0x1234));
            string fw2 = Dock.Save("fw2.bin", Dock.Image(0x20000, 0x0567));
            Window.Run(form =>
            {
                Window.Choose(form, "button_selectFw1_Click", fw1);
                Window.Choose(form, "button_selectFw2_Click", fw2);
                Window.Click(form, "button_updateFW_Click");
                // The worker thread is taken from the private field newth before the form is
                // closed, so it can still be joined afterwards.
                Thread worker = Window.Get<Thread>(form, "newth");
                form.Close();
                // The worker is expected to end within five seconds of the close.
                Assert.True(worker.Join(5000));
            });
        }

        [Theory]
        [MemberData(nameof(Images.OtherSizes), MemberType = typeof(Images))]
        public void ImagesOfOtherSizesFlash(byte[] image)
        {
            string fw1 = Dock.Save("fw1.bin", image);
            Window.Run(form =>
            {
                Window.Choose(form, "button_selectFw1_Click", fw1);
                Window.Update(form);
                Assert.Equal("OK", Window.Get<Label>(form, "label_done").Text);
                Assert.Equal(Dock.Padded(image), Dock.Flash(1));
            });
        }

        [Fact]
        public void CtrlDShowsDumpWhichSavesChip1Flash()
        {
            byte[] image = Dock.Image(0x10000, 0x1234);
            // Chip 1 is first flashed through the command line, so its flash file holds the image
            // when the form opens.
            Assert.Equal(0, Dock.Cli(out string output, "-f1", Dock.Save("fw1.bin", image)));
            string dump = Path.Combine(Dock.Dir, "dump.bin");
            Window.Run(form =>
            {
                // Ctrl+D is passed to Form1_KeyDown directly and is expected to make the dump
                // button visible.
                Window.Click(form, "Form1_KeyDown", new KeyEventArgs(Keys.Control | Keys.D));
                Button button = Window.Get<Button>(form, "button_dumpFw1");
                Assert.True(button.Visible);

                // The queued path is typed into the save dialog that the dump button opens; the
                // saved dump must match the whole 512 KiB flash, with everything after the image
                // at 0xFF.
                Window.Files.Enqueue(dump);
                button.PerformClick();
                Assert.Equal(Dock.Padded(image), File.ReadAllBytes(dump));
            });
        }
    }
}
