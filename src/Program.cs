/*
 * Starts the adapter update tool as a single instance. Main returns at once if another process
 * with the same name is running. Otherwise it fixes the thread culture, takes an optional .bta
 * file path from the first argument and, once the EULA is accepted or was accepted earlier, builds
 * MainForm and UpdateSketch and runs the message loop on MainForm. The static fields are shared
 * state for the rest of the program: sketchPath carries the preloaded file, mainForm and
 * updateForm hold the two windows, usbWatcher is the watcher instance and strings is the UI text
 * table. Failures while building or running the forms show ModalErrorDialog, and other failures
 * are logged as fatal.
 */
using log4net;
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;
using LanleTro.Properties;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;


namespace LanleTro
{
    static class Program
    {
        // log4net
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Filled when Program's static fields are initialized. That happens no later than the
        /// first use of log in AlreadyRunning, so the table is built before Main replaces the
        /// thread culture.
        /// </summary>
        public static Hashtable strings = fillStrings();
        public static String sketchPath = "";
        /// <summary>
        /// Version string of the entry assembly as Version.ToString formats it; Main logs it at
        /// startup.
        /// </summary>
        public static String CurrentVersion
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(); }
        }
        /// <summary>
        /// Its connection flag and notification handle are static fields of USBWatcher, so any
        /// other instance would share the same state.
        /// </summary>
        public static USBWatcher usbWatcher = new USBWatcher();
        /// <summary>
        /// Both windows stay null until Main has passed the EULA step; they are assigned just
        /// before Application.Run.
        /// </summary>
        public static MainForm mainForm;
        public static UpdateSketch updateForm;

        public static readonly Image imgDeviceConnected = Resources.icon_connected; // For USB EVTARIX Adapter connected
        public static readonly Image imgDeviceDisconnected = Resources.icon_not_connected; // For USB EVTARIX Adapter disconnected
        public static readonly Color redColor = ColorTranslator.FromHtml("#D0021B");
        public static readonly Color greenColor = ColorTranslator.FromHtml("#61B10B");
        public static readonly Image imgComputerConnected = Resources.BLEAdapterPluged;
        public static readonly Image imgComputerDisconnected = Resources.BLEAdapterUnpluged;


        /// <summary>
        /// Returns true when a process other than this one has the same process name.
        /// GetProcessesByName also returns the current process, so the loop excludes its own Id;
        /// with no other match the result is false.
        /// </summary>
        static private Boolean AlreadyRunning()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Lists only the processes of this name: under Mono, reading the name of a process
            // that exited after the listing throws.
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

            log.Debug("Current proccess: " + currentProcess.ProcessName);
            foreach (Process process in processes)
            {
                if (currentProcess.ProcessName == process.ProcessName && currentProcess.Id != process.Id)
                {
                    log.Error("Another instance of this process is already running: " + process.Id);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the UI text table, keyed by control or message name. Both language branches add
        /// the same ten keys, each read from languages.Locale, so the keys do not depend on which
        /// branch runs. Hashtable.Add throws on a duplicate key, so each key may appear only once
        /// per branch.
        /// </summary>
        public static Hashtable fillStrings()
        {
            Hashtable str = new Hashtable();

            // The parent of a specific culture is its neutral culture, so en-US gives en here; an
            // invariant culture would give an empty name and take the else branch.
            var language = Thread.CurrentThread.CurrentCulture.Parent.Name.ToLower();
            if (language == "en")
            {
                str.Add("ProgramName", languages.Locale.ProgramName);
                str.Add("LblGlobalStatus_ready", languages.Locale.LblGlobalStatus_ready);
                str.Add("TxtFilter", languages.Locale.TxtFilter);
                str.Add("menuItemExit", languages.Locale.menuItemExit);
                str.Add("LblStatus_lblHubUpdated", languages.Locale.LblStatus_lblHubUpdated);
                str.Add("LblStatus_updating", languages.Locale.LblStatus_updating);
                str.Add("TxtChooseTitle", languages.Locale.TxtChooseTitle);
                str.Add("LblStatus_notConnected", languages.Locale.LblStatus_notConnected);
                str.Add("LblWarning_noDisconnect", languages.Locale.LblWarning_noDisconnect);
                str.Add("LblWarning_furtherInstruct", languages.Locale.LblWarning_furtherInstruct);
            }
            else
            {
                str.Add("ProgramName", languages.Locale.ProgramName);
                str.Add("LblGlobalStatus_ready", languages.Locale.LblGlobalStatus_ready);
                str.Add("TxtFilter", languages.Locale.TxtFilter);
                str.Add("menuItemExit", languages.Locale.menuItemExit);
                str.Add("LblStatus_lblHubUpdated", languages.Locale.LblStatus_lblHubUpdated);
                str.Add("LblStatus_updating", languages.Locale.LblStatus_updating);
                str.Add("TxtChooseTitle", languages.Locale.TxtChooseTitle);
                str.Add("LblStatus_notConnected", languages.Locale.LblStatus_notConnected);
                str.Add("LblWarning_noDisconnect", languages.Locale.LblWarning_noDisconnect);
                str.Add("LblWarning_furtherInstruct", languages.Locale.LblWarning_furtherInstruct);
            }

            return str;
        }

        /// <summary>
        /// Keeps only the low 16 bits of the LCID. The shift pair clears the low ten bits of that
        /// value and the mask restores them, so the result equals (ushort)lcid. For 0x00010409: the
        /// low 16 bits are 0x0409, 0x0409 &gt;&gt; 10 &lt;&lt; 10 = 0x0400, 0x0409 &amp; 0x3ff =
        /// 0x009, and 0x0400 | 0x009 = 0x0409.
        /// </summary>
        public static int makeLangId(Int32 lcid)
        {
            return ((((ushort)lcid) >> 10) << 10) | (((ushort)lcid) & 0x3ff);

        }

        [STAThread]
        static void Main(String[] args)
        {
            // A second instance returns here without opening a window; the other process Id is
            // logged inside AlreadyRunning.
            if (!AlreadyRunning())
            {

                log.Debug("Starting app...");
                log.Debug("Running EVTARIX Bluetooth Adapter Update Software v." + CurrentVersion);

                // The specific culture built from the current name is applied to formatting and
                // resource lookup on this thread. Through DefaultThreadCurrentUICulture it also
                // applies to threads started later.
                CultureInfo currentUICulture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name);
                Thread.CurrentThread.CurrentCulture = currentUICulture;
                Thread.CurrentThread.CurrentUICulture = currentUICulture;
                CultureInfo.DefaultThreadCurrentUICulture = currentUICulture;
                log.Debug("User language is: " + currentUICulture.ToString());
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // Only the first argument is read. The extension check ignores case, so fw.BTA
                    // is accepted; any other file leaves sketchPath empty.
                    if (args.Length > 0)
                    {
                        if (string.Equals(Path.GetExtension(args[0]), ".bta", StringComparison.OrdinalIgnoreCase))
                        {
                            log.Debug(Path.GetFileName(args[0]) + " preloaded file.");
                            sketchPath = args[0];
                        }
                        else
                        {
                            log.Debug(Path.GetFileName(args[0]) + " is not a valid format file.");
                            sketchPath = "";
                        }
                    }
                    try
                    {
                        EULADialog myeUlADialog = new EULADialog();
                        // The dialog object is created even when the EULA was accepted before, but
                        // it is shown only when isEulaAccepted returns false.
                        if (!EULADialog.isEulaAccepted())
                        {
                            log.Debug("Displaying EULA Dialog.");
                            var result = myeUlADialog.ShowDialog();
                            // If the dialog closes with anything other than OK, neither branch
                            // runs, and Main ends without opening the main window.
                            if (result == DialogResult.OK)
                            {
                                var eulaAccepted = myeUlADialog.eulaAccepted;
                                if (eulaAccepted == 1)
                                {
                                    mainForm = new MainForm();
                                    // UpdateSketch is given the main window's bounds, so MainForm
                                    // must be constructed before it.
                                    updateForm = new UpdateSketch(mainForm.Bounds);
                                    Application.Run(mainForm);
                                }
                                else
                                {
                                    // No message loop is running at this point, so Main simply
                                    // returns after this call.
                                    Application.Exit();
                                }
                            }
                        }
                        else
                        {
                            mainForm = new MainForm();
                            updateForm = new UpdateSketch(mainForm.Bounds);
                            Application.Run(mainForm);
                        }
                    }
                    catch (Exception)
                    {
                        // Exceptions from the EULA dialog or from building or running the forms
                        // end here and show the generic error dialog; this catch does not log the
                        // exception.
                        var errorModal = new ModalErrorDialog();
                        errorModal.ShowDialog();
                    }
                }
                catch (Exception e)
                {
                    // Reached for failures outside the inner try, such as the argument handling or
                    // an exception thrown while the error dialog is shown.
                    log.Fatal("Uncaught program exception", e);
                }
            }
        }
    }
}
