/*
 * Runs the adapter update steps as background tasks that return 0, or a tool's exit code, on
 * success and -1 on failure. The two WinUSB methods find the single device exposing the adapter
 * interface GUID and send it one vendor control transfer; they differ only in the value argument,
 * which the logs tie to boot mode and reboot. runDSLITEScript copies the firmware file to a fixed
 * temp path, runs the bundled DSLite in serial mode on that copy and the given COM port, logs its
 * output and returns its exit code. Dispose removes any temp copy that is left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using LanleTro.Utilities.WinUsb;

namespace LanleTro.Utilities
{
    class Executors
    {
        private static readonly ILog log;
        /// <summary>
        /// Interface GUID used to find the adapter; when GetSingleDevice returns null, the task
        /// returns -1.
        /// </summary>
        private const string ADAPTER_GUID = "{18f4adae-5aec-405c-9052-8be3cb7c7b87}";

        static Executors()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// One fixed file under the user's temp folder, used by every Executors instance.
        /// </summary>
        private string SKT_TMP_FILE = Path.GetTempPath() + "\\tmpsketchFile.txt";

        public Executors()
        {

        }

        /// <summary>
        /// Task.Run keeps the blocking USB call off the caller's thread. It returns 0 once the
        /// transfer completes and -1 when no device is found or any exception is thrown.
        /// </summary>
        public async Task<int> runWINUsbBootLoad()
        {
            return await Task.Run(() =>
            {
                log.Debug("Calling WINUSB Control Command - BOOTMODE");
                try
                {
                    USBDevice usbDevice = USBDevice.GetSingleDevice(new Guid(ADAPTER_GUID));
                    if (usbDevice != null)
                    {
                        usbDevice.ControlOut(
                            64,
                            65,
                            9794,
                            1
                            );
                        Task.Delay(10).Wait();
                        usbDevice.Dispose();
                        return 0;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Critical failure at: " + e.Message);
                }

                return -1;
            });
        }

        /// <summary>
        /// The firmware file is passed to DSLite through the temp copy. It returns -1 when the copy
        /// fails or the launch or read throws; otherwise it returns DSLite's exit code.
        /// </summary>
        public async Task<int> runDSLITEScript(string sketchPath, string comPort)
        {
            return await Task.Run(async () =>
            {

                if (!copyFile(sketchPath, SKT_TMP_FILE))
                {
                    return -1;
                }

                Process process = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.WorkingDirectory = Application.StartupPath + "\\uniflash";
                startInfo.FileName = startInfo.WorkingDirectory + "\\ccs_base\\DebugServer\\bin\\DSLite.exe";
                // Double quotes are removed from the port name so it cannot close the quoted
                // argument early, and a null port becomes an empty string.
                startInfo.Arguments = "serial -c user_files/configs/CC2642R1F_BL.ccxml -s VerifyAfterProgramLoad=\"No verification\" -s ComPortTextField=\"" + (comPort ?? "").Replace("\"", "") + "\" -e -f \"" + SKT_TMP_FILE + ",1\"";

                log.Debug("Launch from:" + startInfo.WorkingDirectory);
                log.Debug("Arguments:" + startInfo.Arguments);
                process.StartInfo = startInfo;
                // Shell execute must be off for the output streams to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                int result = -1;

                try
                {
                    await Task.Delay(1000).ContinueWith((t) => process.Start());
                    // stderr is read asynchronously while stdout is read to the end. Reading both
                    // synchronously could hang if the child fills the stderr pipe while this
                    // thread waits on stdout.
                    Task<string> errorRead = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    log.Debug(output);
                    string err = await errorRead;
                    log.Error(err);
                    // Both streams are drained before WaitForExit, which then makes ExitCode
                    // available.
                    process.WaitForExit();
                    result = process.ExitCode;
                    process.Dispose();
                    log.Debug("Result from script:" + result);

                    // Reached only when nothing above throws; after an exception, Dispose still
                    // removes the copy.
                    deleteFile(SKT_TMP_FILE);
                }
                catch (Exception e)
                {
                    log.Error("Execution error: " + e);
                    return -1;
                }

                return result;
            });
        }

        /// <summary>
        /// Overwrites any earlier copy. A missing source raises FileNotFoundException, an
        /// IOException, and returns false; other exception types propagate to the awaiting caller.
        /// </summary>
        private bool copyFile(string sourceFile, string destinationFile)
        {
            try
            {
                log.Debug("Creating temp sketch file: " + destinationFile);
                File.Copy(sourceFile, destinationFile, true);
            }
            catch (IOException ex)
            {
                log.Error("Cannot create temp sketch file, at:" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A file that does not exist counts as success; only IOException during the delete returns
        /// false.
        /// </summary>
        private bool deleteFile(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    log.Debug("Removing temp sketch file: " + file);
                    File.Delete(file);
                }
            }
            catch (IOException ex)
            {
                log.Error("Cannot remove temp sketch file, at:" + ex.Message);
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            deleteFile(SKT_TMP_FILE);
        }

        /// <summary>
        /// Same sequence as runWINUsbBootLoad, with only the value argument of the control transfer
        /// changed.
        /// </summary>
        public async Task<int> runWINUsbReboot()
        {
            return await Task.Run(() =>
            {
                log.Debug("Calling WINUSB Control Command - REBOOT");
                try
                {
                    USBDevice usbDevice = USBDevice.GetSingleDevice(new Guid(ADAPTER_GUID));
                    if (usbDevice != null)
                    {
                        usbDevice.ControlOut(
                            64,
                            65,
                            43605,
                            1
                            );
                        Task.Delay(10).Wait();
                        usbDevice.Dispose();
                        return 0;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Critical failure at: " + e.Message);
                }

                return -1;
            });
        }
    }
}
