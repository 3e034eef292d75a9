using App;
using Xunit;

namespace App.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowShowsTheSelectedProfile()
        {
            using (Harness form = Harness.Start(0))
            {
                // Each box joins its four profile fields with text 82.
                string separator = Messages.GetText(82);
                Assert.Equal(string.Join(separator, BootFlags.ProfileOneUserCode, BootFlags.ProfileOneReportLength,
                    BootFlags.ProfileOneFirmwareAge, BootFlags.ProfileOneMaxPower), form.parameterBox.Text);
                Assert.Equal(string.Join(separator, BootFlags.ProfileOneId, BootFlags.ProfileOneVersionMajor,
                    BootFlags.ProfileOneVersionMinor, BootFlags.ProfileOneVersionBuild), form.versionBox.Text);
                Assert.Equal(Messages.GetText(521), form.versionLabel.Text);
                // The title is text 521 followed by text 723.
                Assert.Equal(Messages.GetText(521) + Messages.GetText(723), form.Text);
                // The refresh timer runs from the start, even with no units.
                Assert.True(form.RefreshTimer.Enabled);
            }
        }
    }
}
