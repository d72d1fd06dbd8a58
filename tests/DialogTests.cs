/*
 * Tests the EULA dialog's registry record and the About box's version text. Buttons are clicked
 * with PerformClick on forms shown without ShowDialog. The EULA test deletes the key before and
 * after it runs, so it starts from no record and leaves none behind.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LanleTro.Tests
{
    // The README's test command gives the tests a HOME, and so a registry, of their own.
    public class DialogTests
    {
        [Fact]
        public void EulaAcceptIsRecordedAndDeclineIsNot()
        {
            // false means no error is raised when the key is already absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\LanleTro", false);

            EULADialog declined = new EULADialog();
            // The form must be shown because PerformClick raises Click only on a button that can
            // be selected, and that requires it to be visible.
            declined.Show();
            Adapter.Find<Button>(declined, "btnDecline").PerformClick();
            Assert.Equal(0, declined.eulaAccepted);
            Assert.Equal(DialogResult.OK, declined.DialogResult);
            Assert.False(EULADialog.isEulaAccepted());
            // Declining must not even create the key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\LanleTro"));
            declined.Dispose();

            EULADialog accepted = new EULADialog();
            accepted.Show();
            Adapter.Find<Button>(accepted, "btnAccept").PerformClick();
            Assert.Equal(1, accepted.eulaAccepted);
            Assert.Equal(DialogResult.OK, accepted.DialogResult);
            Assert.True(EULADialog.isEulaAccepted());
            accepted.Dispose();

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\LanleTro", false);
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            using (About about = new About())
            {
                Assert.Contains("Version " + Program.CurrentVersion, Adapter.Find<Label>(about, "lblProgram").Text);
            }
        }
    }
}
