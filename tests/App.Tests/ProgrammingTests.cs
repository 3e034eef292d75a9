using System.IO;
using App;
using Xunit;

namespace App.Tests
{
    public class ProgrammingTests
    {
        /// <summary>
        /// This is the status cell of a finished unit: text 0x46B, the row index, then text 0xFBA,
        /// so row 0 gives "#11310#4026".
        /// </summary>
        static string Done(int id)
        {
            return Messages.GetString(0x46B) + id + Messages.GetString(0xFBA);
        }

        static int RowOf(string unit)
        {
            // Rows are found by file name because the order can change. A missing unit makes Find
            // return null and this throws.
            return MainForm.Entries.Find(entry => entry.FilePath.EndsWith(unit)).IndexID;
        }

        /// <summary>Updates two units and waits until both programming jobs have counted in.</summary>
        static void RunUntilProgrammed(Harness form)
        {
            form.Scan(4);
            form.PressUpdate();
            // Waits for the pause with both units counted in boot mode and the stage at 2.
            Harness.Pump(() => MainForm.IsPaused && MainForm.BootModeCount == 2 && form.Stage == 2);
        }

        [Fact]
        public void UpdateProgramsEveryUnitAndListsItWithTheNewVersion()
        {
            using (Harness form = Harness.Start(2))
            {
                RunUntilProgrammed(form);
                for (int row = 0; row < 2; row++)
                {
                    Assert.Equal(Done(row), form.Cell(row, 2));
                    // Programmed units show 95% while the run is still finishing.
                    Assert.Equal("95%", form.Cell(row, 3));
                }
                form.PumpUntilRunEnds();
                Assert.Equal(Harness.Firmware, File.ReadAllBytes(Path.Combine(form.UnitFolder, "unit0.bin")));
                Assert.Equal(Harness.Firmware, File.ReadAllBytes(Path.Combine(form.UnitFolder, "unit1.bin")));
                string log = form.NewLog();
                foreach (int stage in new[] { 0xD98, 0xE69, 0xF2D, 0x1010, 0x1062 })
                {
                    Assert.Contains(Messages.GetString(stage), log);
                }
                Assert.Equal("2 out of 2", form.StatusLabel.Text);
                Assert.Equal("", form.ErrorLabel.Text);
                Harness.Pump(() => form.Cell(0, 1) == "2.1.0" && form.Cell(1, 1) == "2.1.0");
                // After the update, Status[0] is back to 0 for every unit.
                Assert.True(MainForm.Entries.TrueForAll(entry => entry.Status[0] == 0));
            }
        }

        [Fact]
        public void UnitWithAnotherKeyStopsAtTheKeyCheckWhileTheOtherCompletes()
        {
            // The "key" fault gives unit1 another key. Its row stops at text 0xC77, its file stays
            // empty, and the run ends with PROGRAMMING_FAILURE.
            using (Harness form = Harness.Start(2, "key"))
            {
                RunUntilProgrammed(form);
                int bad = RowOf("unit1"), good = RowOf("unit0");
                Assert.StartsWith(Messages.GetString(0x46B) + bad + Messages.GetString(0xC77), form.Cell(bad, 2));
                Assert.Equal(Done(good), form.Cell(good, 2));
                form.PumpUntilRunEnds();
                Assert.Equal(Harness.Firmware, File.ReadAllBytes(Path.Combine(form.UnitFolder, "unit0.bin")));
                Assert.Empty(File.ReadAllBytes(Path.Combine(form.UnitFolder, "unit1.bin")));
                Assert.Equal(RenreTor.RESULT.PROGRAMMING_FAILURE.ToString(), form.ErrorLabel.Text);
            }
        }

        [Fact]
        public void StageGivesUpWhenTheResentCommandIsNotAnsweredEither()
        {
            using (Harness form = Harness.Start(1))
            {
                form.Scan(1);
                using (FileCleaner loader = new FileCleaner())
                {
                    string path = MainForm.Entries[0].FilePath;
                    // The same slice flash as in DeviceListTests moves the unit to its bootloader.
                    // Clearing Entries makes the next scan list it again.
                    loader.FlashFile(path, ArraySlicer.Slice(loader.ReadFile(path), 16, 16));
                }
                MainForm.Entries.Clear();
                form.Scan(1);
                Assert.True(MainForm.Entries[0].InBootMode);
                // With no units left, neither the command nor its resend is answered. The stage
                // stays at 1 and fast mode is switched back on.
                Harness.Plug(0);
                form.Program(0);
                Assert.Equal(Messages.GetString(0x46B) + "0" + Messages.GetString(0x763), form.Cell(0, 2));
                Assert.Equal(1, form.Stage);
                Assert.True(MainForm.UseFastMode);
            }
        }

        [Fact]
        public void UnitNoLongerListedFailsTheRunAndLogsWhy()
        {
            using (Harness form = Harness.Start(1))
            {
                form.Scan(1);
                // Index 1 does not exist with one unit. The out-of-range exception is logged, and
                // fast mode still ends up true.
                MainForm.UseFastMode = false;
                form.Program(1);
                Assert.Equal(1, form.Stage);
                Assert.True(MainForm.UseFastMode);
                Assert.Contains("ArgumentOutOfRangeException", form.NewLog());
            }
        }
    }
}
