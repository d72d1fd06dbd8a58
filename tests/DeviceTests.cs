/*
 * xUnit tests of the device layer, run against the adapter process that Adapter starts in a
 * temporary devices folder. They check that USBWatcher sees the adapter only while it is plugged
 * in. They check that the Executors steps fail when the adapter is not in boot mode or not
 * present. They check that runDSLITEScript still ends when DSLite writes a large error stream.
 * Finally, they check that MainForm's Next button and status label follow the plug state. Each
 * plugged case runs inside a using block, and the unplugged checks come after Dispose has deleted
 * the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanleTro.Utilities;
using Xunit;

namespace LanleTro.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void UsbWatcherFindsThePluggedAdapterAndNoneWhenUnplugged()
        {
            // The watcher is created before the adapter exists, so the asserts show getDeviceInfo
            // looks again on each call.
            USBWatcher watcher = new USBWatcher();
            using (Adapter adapter = new Adapter())
            {
                USBDeviceInfo device = watcher.getDeviceInfo();
                Assert.Equal(adapter.SerialPort, device.COMport);
                Assert.Contains("EVTARIX Bluetooth® Adapter", device.Description);
                Assert.True(watcher.isDeviceConnected());
                Assert.True(watcher.isMyDeviceConnected());
            }
            // Once Dispose has deleted the folder, the result must be no device rather than an
            // error.
            Assert.Null(watcher.getDeviceInfo());
            Assert.False(watcher.isDeviceConnected());
            Assert.False(watcher.isMyDeviceConnected());
        }

        [Fact]
        public void ExecutorsFailWhenTheAdapterIsNotInBootModeOrNotPlugged()
        {
            Executors executors = new Executors();
            string image = Path.GetTempFileName();
            using (Adapter adapter = new Adapter())
            {
                // A freshly plugged adapter is not in boot mode, so flashing must fail and leave
                // no flash file.
                Assert.NotEqual(0, Adapter.Wait(executors.runDSLITEScript(image, adapter.SerialPort)));
                Assert.False(File.Exists(adapter.Flash));
            }
            // With nothing plugged in, the boot and reboot steps find no WinUSB interface and must
            // return -1.
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbBootLoad()));
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbReboot()));
        }

        [Fact]
        public void ExecutorsReadAllOfWhatDSLiteWritesToItsErrorStream()
        {
            string dslite = Path.Combine(Application.StartupPath, "uniflash/ccs_base/DebugServer/bin/DSLite.exe");
            // Saves the DSLite file's contents so the finally block can restore them for the other
            // tests.
            string standIn = File.ReadAllText(dslite);
            // More than a pipe holds, then a failure.
            File.WriteAllText(dslite, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' E >&2\nexit 3\n");
            try
            {
                Task<int> flash = new Executors().runDSLITEScript(Path.GetTempFileName(), "COM3");
                // The timeout turns a hang into a failed assert instead of a test that never ends.
                Assert.True(flash.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(3, flash.Result);
            }
            finally
            {
                File.WriteAllText(dslite, standIn);
            }
        }

        [Fact]
        public void MainFormEnablesNextOnlyWhenTheAdapterIsPlugged()
        {
            using (Adapter adapter = new Adapter())
            {
                MainForm plugged = new MainForm();
                plugged.Show();
                // Processes pending messages so that work queued by showing the form has run
                // before the checks.
                Application.DoEvents();
                Assert.True(Adapter.Find<Button>(plugged, "btnNext").Enabled);
                Assert.Equal(Program.strings["LblGlobalStatus_ready"], Adapter.Find<Label>(plugged, "lblHubGlobalStatus").Text);
                plugged.Hide();
            }

            // Created after the adapter is unplugged, so this form starts with no device.
            MainForm unplugged = new MainForm();
            unplugged.Show();
            Application.DoEvents();
            Assert.False(Adapter.Find<Button>(unplugged, "btnNext").Enabled);
            Assert.Equal(Program.strings["LblStatus_notConnected"], Adapter.Find<Label>(unplugged, "lblHubGlobalStatus").Text);
            unplugged.Hide();
        }
    }
}
