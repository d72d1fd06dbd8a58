using System.IO;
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
            USBWatcher watcher = new USBWatcher();
            using (Adapter adapter = new Adapter())
            {
                USBDeviceInfo device = watcher.getDeviceInfo();
                Assert.Equal(adapter.SerialPort, device.COMport);
                Assert.Contains("EVTARIX Bluetooth® Adapter", device.Description);
                Assert.True(watcher.isDeviceConnected());
            }
            Assert.Null(watcher.getDeviceInfo());
            Assert.False(watcher.isDeviceConnected());
        }

        [Fact]
        public void ExecutorsFailWhenTheAdapterIsNotInBootModeOrNotPlugged()
        {
            Executors executors = new Executors();
            string image = Path.GetTempFileName();
            using (Adapter adapter = new Adapter())
            {
                Assert.NotEqual(0, Adapter.Wait(executors.runDSLITEScript(image, adapter.SerialPort)));
                Assert.False(File.Exists(adapter.Flash));
            }
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbBootLoad()));
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbReboot()));
        }

        [Fact]
        public void MainFormEnablesNextOnlyWhenTheAdapterIsPlugged()
        {
            using (Adapter adapter = new Adapter())
            {
                MainForm plugged = new MainForm();
                plugged.Show();
                Application.DoEvents();
                Assert.True(Adapter.Find<Button>(plugged, "btnNext").Enabled);
                Assert.Equal(Program.strings["LblGlobalStatus_ready"], Adapter.Find<Label>(plugged, "lblHubGlobalStatus").Text);
                plugged.Hide();
            }

            MainForm unplugged = new MainForm();
            unplugged.Show();
            Application.DoEvents();
            Assert.False(Adapter.Find<Button>(unplugged, "btnNext").Enabled);
            Assert.Equal(Program.strings["LblStatus_notConnected"], Adapter.Find<Label>(unplugged, "lblHubGlobalStatus").Text);
            unplugged.Hide();
        }
    }
}
