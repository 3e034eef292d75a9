using App;
using Xunit;

namespace App.Tests
{
    public class LifecycleTests
    {
        const string StopLine = "On-Demand Firmware Upgrade Update Stopped";

        [Fact]
        public void WindowStaysWithUnitsAndClosingWritesTheLog()
        {
            using (Harness form = Harness.Start(2))
            {
                form.Show();
                // The shown window starts topmost and drops TopMost later; scanning waits for
                // that.
                Harness.Pump(() => !form.TopMost, 5);
                form.Scan(1);
                // Closing must write the per-unit buffers and the stop line to the session log.
                MainForm.LogBuffers[1].Append("unit buffer line");
                form.Close();
                Assert.True(form.IsDisposed);
                string log = form.NewLog();
                Assert.Contains("unit buffer line", log);
                Assert.Contains(StopLine, log);
            }
        }

        [Fact]
        public void WindowWithoutUnitsClosesAtOnceWithoutTeardown()
        {
            using (Harness form = Harness.Start(0))
            {
                form.Show();
                // With no units, the window closes itself once shown and skips the teardown that
                // logs StopLine.
                Harness.Pump(() => form.IsDisposed, 5);
                Assert.DoesNotContain(StopLine, form.NewLog());
            }
        }

        [Fact]
        public void ClosingDuringAnUpdateIsRefused()
        {
            using (Harness form = Harness.Start(2))
            {
                form.Scan(4);
                form.PressUpdate();
                // Close is ignored while a run is active. It works once the run has ended.
                form.Close();
                Assert.False(form.IsDisposed);
                form.PumpUntilRunEnds();
                form.Close();
                Assert.True(form.IsDisposed);
            }
        }
    }
}
