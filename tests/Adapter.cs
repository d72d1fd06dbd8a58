using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanleTro.Tests
{
    /// <summary>
    /// Plugs stubs/adapter into a devices folder of its own, which DEVICES_DIR names for this
    /// process and the programs it starts; disposing it unplugs the adapter.
    /// </summary>
    sealed class Adapter : IDisposable
    {
        public readonly string DevicesDir = UseDevicesDir();
        private readonly Process process;

        public Adapter()
        {
            ProcessStartInfo start = new ProcessStartInfo("sh", "adapter");
            start.UseShellExecute = false;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process = Process.Start(start);
            while (!File.Exists(Path.Combine(DevicesDir, "Win32_PnPEntity")))
            {
                Thread.Sleep(50);
            }
        }

        public string SerialPort { get { return Path.Combine(DevicesDir, "COM3"); } }

        public string Flash { get { return Path.Combine(DevicesDir, "flash"); } }

        public string[] ControlTransfers
        {
            get { return File.ReadAllLines(Path.Combine(DevicesDir, "18f4adae-5aec-405c-9052-8be3cb7c7b87")); }
        }

        /// <summary>Points DEVICES_DIR at a new, empty devices folder: nothing is plugged in.</summary>
        private static string UseDevicesDir()
        {
            string devicesDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(devicesDir);
            Environment.SetEnvironmentVariable("DEVICES_DIR", devicesDir);
            return devicesDir;
        }

        /// <summary>Runs the windows' messages until the task ends.</summary>
        public static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            task.Wait();
        }

        public static T Wait<T>(Task<T> task)
        {
            Wait((Task)task);
            return task.Result;
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
            Directory.Delete(DevicesDir, true);
        }
    }
}
