using System;
using System.Windows.Forms;
using App;
using Xunit;

namespace App.Tests
{
    public class UpdateTests
    {
        static string[] UnitPaths()
        {
            // FindDevices fills a fixed array with room for eight paths.
            string[] paths = new string[8];
            Guid guid = Guid.Empty;
            NativeDevice.GetHidGuid(ref guid);
            new DeviceSetup().FindDevices(guid, ref paths);
            return paths;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateFlashesTheQueuedUnitsIntoTheirBootloader(bool byKey)
        {
            using (Harness form = Harness.Start(2))
            {
                form.Scan(4);
                if (byKey)
                {
                    // F5 starts the same update as the button, and Confirmed answers its
                    // confirmation.
                    form.Confirmed(() => Assert.True(form.Key(Keys.F5)));
                }
                else
                {
                    form.PressUpdate();
                }
                Harness.Pump(() => form.Stage == 2, 10);
                Assert.Contains("On-Demand Firmware Upgrade Update Started", form.NewLog());
                for (int index = 0; index < 2; index++)
                {
                    // Each unit got a 16-byte command, logged as hex in its own buffer, and now
                    // enumerates with pid_8a01.
                    Assert.Equal(16, MainForm.Entries[index].Command.Length);
                    Assert.Contains(ErrorLogger.ToHex(MainForm.Entries[index].Command, true), MainForm.LogBuffers[index].ToString());
                    Assert.Contains("pid_8a01", UnitPaths()[index]);
                }
                form.PumpUntilRunEnds();
            }
        }

        [Theory]
        [InlineData("missing", " not found.")]
        [InlineData("header", " is either corrupted or invalid file.")]
        [InlineData("type", " doesn't match with XTS5000 device firmware.")]
        public void HeaderCheckRecordsItsError(string fault, string error)
        {
            using (Harness form = Harness.Start(2, fault))
            {
                form.Scan(4);
                // For "missing", unit1 is unplugged before the update starts.
                if (fault == "missing")
                {
                    Harness.Plug(1);
                }
                if (fault == "type")
                {
                    // For "type", a device type of 9 should fail the header check. It is reset to
                    // 5 because BootFlags is static and shared with later tests.
                    BootFlags.DeviceType = 9;
                }
                try
                {
                    form.PressUpdate();
                }
                finally
                {
                    BootFlags.DeviceType = 5;
                }
                // The header error is kept per unit in LastError, naming the unit's index.
                Assert.Contains("File with Index ID: 1" + error, MainForm.Entries[1].LastError);
                form.PumpUntilRunEnds();
            }
        }

        [Theory]
        [InlineData("header", 2134)]
        [InlineData("flash", 3128)]
        public void UnitGivesUpAfterTheReadOrFlashIsRetried(string fault, int message)
        {
            using (Harness form = Harness.Start(1, fault))
            {
                form.Scan(3);
                form.PressUpdate();
                form.PumpUntilRunEnds();
                // After the retry, the status cell holds the version label text followed by the
                // given message, and the unit stays at pid_0a01.
                Assert.Equal(form.versionLabel.Text + Messages.Get(message), form.Cell(0, 2));
                Assert.Contains("pid_0a01", UnitPaths()[0]);
            }
        }
    }
}
