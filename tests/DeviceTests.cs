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
        public void ExecutorsSendBootModeAndRebootToTheAdapterAndFailWithoutOne()
        {
            Executors executors = new Executors();
            using (Adapter adapter = new Adapter())
            {
                Assert.Equal(0, Adapter.Wait(executors.runWINUsbBootLoad()));
                Assert.Equal(0, Adapter.Wait(executors.runWINUsbReboot()));
                Assert.Equal(new[] { Adapter.BootMode, Adapter.Reboot }, adapter.ControlTransfers);
            }
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbBootLoad()));
            Assert.Equal(-1, Adapter.Wait(executors.runWINUsbReboot()));
        }

        [Fact]
        public void DsliteFlashesOnlyAnAdapterInBootMode()
        {
            Executors executors = new Executors();
            string image = Path.GetTempFileName();
            File.WriteAllText(image, "1.0.7\nimage\n");
            using (Adapter adapter = new Adapter())
            {
                Assert.NotEqual(0, Adapter.Wait(executors.runDSLITEScript(image, adapter.SerialPort)));
                Assert.False(File.Exists(adapter.Flash));

                Adapter.Wait(executors.runWINUsbBootLoad());
                Assert.NotEqual(0, Adapter.Wait(executors.runDSLITEScript(image, adapter.DevicesDir + "/COM4")));
                Assert.Equal(0, Adapter.Wait(executors.runDSLITEScript(image, adapter.SerialPort)));
                Assert.Equal(File.ReadAllText(image), File.ReadAllText(adapter.Flash));
            }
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
