using System;
using System.Drawing;
using System.IO;
using App;
using Xunit;

namespace App.Tests
{
    public class DeviceListTests
    {
        [Fact]
        public void ScanListsTheUnitsAndEnablesTheUpdate()
        {
            using (Harness form = Harness.Start(2))
            {
                form.Scan(4);
                Assert.Equal("1.0.0", form.Cell(0, 1));
                Assert.Equal("1.0.0", form.Cell(1, 1));
                Assert.Equal("2", form.countBox.Text);
                Assert.True(form.UpdateButton.Enabled);
                // A scan leaves each listed unit with Status[0] at 1; after an update
                // ProgrammingTests expects 0.
                Assert.All(MainForm.Entries, entry => Assert.Equal(1, entry.Status[0]));
            }
        }

        [Fact]
        public void UnitOfAnotherVendorIsIgnored()
        {
            // The "vendor" fault gives the last unit another vendor, so it is left out of Entries,
            // the count box and CountMatchingDevices.
            using (Harness form = Harness.Start(2, "vendor"))
            {
                form.Scan(4);
                Assert.Single(MainForm.Entries);
                Assert.Equal("1", form.countBox.Text);
                Assert.Equal(1, form.CountUnits());
            }
        }

        [Fact]
        public void BootloaderUnitGoesFirstAndShiftsTheOthers()
        {
            using (Harness form = Harness.Start(2))
            {
                form.Scan(1);
                CacheEntry first = MainForm.Entries[0], second = MainForm.Entries[1];
                using (FileCleaner loader = new FileCleaner())
                {
                    byte[] data = loader.ReadFile(second.FilePath);
                    // Flashing bytes 16 to 31 of the unit's own file must succeed with an empty
                    // answer; the next scan then expects that unit back in boot mode.
                    Assert.Empty(loader.FlashFile(second.FilePath, ArraySlicer.Slice(data, 16, 16)));
                }
                // The unit is still counted while it switches.
                Assert.Equal(2, form.CountUnits());
                form.Scan(1);
                Assert.True(MainForm.Entries[0].InBootMode);
                Assert.Equal(0, MainForm.Entries[0].IndexID);
                // The boot-mode unit takes row 0, and the untouched unit moves to row 1 as the
                // same object.
                Assert.Same(first, MainForm.Entries[1]);
                Assert.Equal(1, first.IndexID);
                Assert.DoesNotContain(second, MainForm.Entries);
            }
        }

        [Fact]
        public void BadUnitGetsTheRecoveryImageAndBlocksTheUpdate()
        {
            using (Harness form = Harness.Start(2, "firmware"))
            {
                form.Scan(4);
                Assert.Equal("1", form.badBox.Text);
                // A bad unit colours the bad count and keeps the update button disabled.
                Assert.Equal(Color.LightSalmon, form.badBox.BackColor);
                Assert.False(form.UpdateButton.Enabled);
                // Only the faulty unit1 gets a recovery file, and it holds firmware.bin byte for
                // byte.
                Assert.Equal(Harness.Firmware, File.ReadAllBytes(Path.Combine(form.UnitFolder, "unit1.recovery")));
                Assert.False(File.Exists(Path.Combine(form.UnitFolder, "unit0.recovery")));
                Assert.Contains("Report Failed", form.NewLog());
            }
        }

        [Fact]
        public void VanishedUnitIsRemovedAndLogged()
        {
            using (Harness form = Harness.Start(2))
            {
                form.Scan(4);
                // Dropping to one unit makes the next single pass remove the second entry, blank
                // its row and log message 1490.
                Harness.Plug(1);
                form.Scan(1);
                Assert.Single(MainForm.Entries);
                Assert.Equal("", form.Cell(1, 1));
                Assert.Contains(Messages.Get(1490), MainForm.OutputLog.ToString());
                Assert.False(form.UpdateButton.Enabled);
            }
        }
    }
}
