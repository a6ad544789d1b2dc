/*
 * Runs a hidden launcher window that prepares the machine for the game and then watches the
 * already running game process. The constructor wires the buttons and calls Start. Start resolves
 * the executable path from the arguments and checks that the WMI service runs. It then deletes old
 * config, optionally checks the OS and graphic cards, and writes a detail preset chosen from the
 * strongest detected card. Start then hands over to RunGame, which attaches to the process id in
 * App.DCProcId and polls it with a one-second timer; on exit the crash check may send dumps and a
 * dxdiag report, and the app shuts down.
 */
using MelreNix.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using TimeoutException = System.TimeoutException;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics.Eventing;
using System.Management;
using System.Runtime.CompilerServices;
using System.Globalization;


namespace MelreNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the WMI values read by DetectOperatingSystem; a default instance, with all fields
        /// null or zero, is what CheckOSCompability treats as a failed detection.
        /// </summary>
        public struct OSVersion
        {
            public string name;
            public string version;
            public int majorServicePack;
            public int minorServicePack;
            public string OSArchitecture;
            public override string ToString()
            {
                return "Name: " + name + "\nVersion: " + version + "\nService Pack: " + majorServicePack + "." + minorServicePack + "\n" + OSArchitecture;
            }
        }
        DateTime _compareDriverDate = DateTime.Parse("2014.1.1", CultureInfo.InvariantCulture);
        OSVersion _osVersion;
        string[] _args;
        string _fullPath;
        Dictionary<string, string> _vendorsDownloadDriverUrlDict;
        GraphicCardDetector _graphicCardDetector;
        /// <summary>
        /// Base and tail of the service pack download page; CheckOSCompability puts the current UI
        /// culture name between them with Path.Combine.
        /// </summary>
        const string win7SP1DownloadURL1 = "https://www.microsoft.com/";
        const string win7SP1DownloadURL2 = "download/details.aspx?id=5842";

        /// <summary>
        /// Created once in RunGame and reused when re-enabled; its Elapsed handler runs on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        System.Timers.Timer runningGameTimer;
        Process runningGameProcess;
        /// <summary>
        /// Cached by DetectFatalErrorWindowButton_Click the first time a process with the matching
        /// window title is found; later clicks only check whether it responds.
        /// </summary>
        Process DCProc;

        public MainWindow(StartupEventArgs startupEventArgs)
        {
            InitializeComponent();
            _args = startupEventArgs.Args;
            _vendorsDownloadDriverUrlDict = new Dictionary<string, string>
            {
                { "NVIDIA", "http://www.nvidia.com/Download/index.aspx" },
                { "AMD", "http://support.amd.com/en-us/download" },
                { "INTEL", "https://downloadcenter.intel.com/" },
            };

            // The window itself is hidden below, so these handlers run only if it is made visible.
            TestButton.Click += TestPCButton_Click;
            RunGameButton.Click += (s, ev) => RunGame(_fullPath, String.Join(" ", _args));
            // Manual presets pass overWrite true, which sets App.overwriteConfig before the config
            // is written.
            LowButton.Click += (s, ev) => SetConfig(MelreNixChanger.Details.LOW, true);
            MediumButton.Click += (s, ev) => SetConfig(MelreNixChanger.Details.MEDIUM, true);
            HighButton.Click += (s, ev) => SetConfig(MelreNixChanger.Details.HIGH, true);
            UltraButton.Click += (s, ev) => SetConfig(MelreNixChanger.Details.ULTRA, true);
            TestFTPButton.Click += (s, ev) => TestFTPButton_Click();
            TestRazerButton.Click += (s, ev) => TestRazerButton_Click();
            // Start runs inside the constructor, so all checks, the config write and the attach to
            // the game happen before the constructor returns and before the window could be shown.
            Start();

            Title = App.isGogMode ? "GOG Version" : "Steam Version";

            // The window stays hidden, minimized and out of the taskbar; the app works as a
            // background watcher of the game process and ends through
            // Application.Current.Shutdown.
            Visibility = Visibility.Hidden;
            CrashGameCheckbox.Visibility = Visibility.Hidden;
            InfoLabel.Visibility = Visibility.Hidden;
            SkipIntroCheckbox.Visibility = Visibility.Hidden;
            TestButton.Visibility = Visibility.Hidden;
            RunGameButton.Visibility = Visibility.Hidden;
            LowButton.Visibility = Visibility.Hidden;
            MediumButton.Visibility = Visibility.Hidden;
            HighButton.Visibility = Visibility.Hidden;
            UltraButton.Visibility = Visibility.Hidden;
            TestFTPButton.Visibility = Visibility.Hidden;
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
        public void Start()
        {
            // Joined argument string, used both for the -path lookup and for the final RunGame
            // call.
            string args = String.Join(" ", _args);
            try
            {
                Logger.Log("Starting app.");

                // Clipboard access throws when another process holds the clipboard, so a failure
                // here is only logged and does not stop startup.
                try
                {
                    Clipboard.SetText("");
                }
                catch (Exception e)
                {
                    Logger.LogError("Error on cleaning clipboard. Error:\n" + e.ToString());
                }

                Logger.Log("Arguments: " + args);

                InfoLabel.Content = "63 Days Launcher";

                string filename = "";
                string path = AppDomain.CurrentDomain.BaseDirectory;
                // _args.Contains matches a whole argument, but the value is taken from the joined
                // string. Example: args -foo -path Bin\Game.exe give the substring starting at
                // -path; split on spaces, tmp[1] is Bin\Game.exe, which is combined with the base
                // directory. With -path as the last argument tmp has one item and patharg stays
                // -path.
                if (_args.Contains("-path"))
                {
                    int startIndex = args.IndexOf("-path");
                    string patharg = args.Substring(startIndex);
                    var tmp = patharg.Split(' ');
                    if (tmp.Length > 1)
                    {
                        patharg = tmp[1];
                    }

                    filename = Path.Combine(path, patharg);
                    // A missing file is only logged; _fullPath is still set to it.
                    if (!File.Exists(filename))
                    {
                        Logger.LogError("Can't find exe file: " + filename);
                    }
                    _fullPath = filename;
                }
                else
                {
                    // Without -path, -testexe picks the test build; otherwise the normal build is
                    // used and falls back to the test build when the normal file is absent.
                    bool testExe = _args.Contains("-testexe");
                    filename = testExe ? App.win64PathTest : App.win64Path;
                    _fullPath = Path.Combine(path, filename);

                    if (!File.Exists(_fullPath) && !testExe)
                    {
                        _fullPath = Path.Combine(path, App.win64PathTest);
                    }
                }
                InfoLabel.Content += "\nBuild Version: " + App.buildVersion;

                // DetectOperatingSystem queries WMI, so when the Winmgmt service is not running,
                // or the service list can't be read, both the OS and the graphic card checks are
                // turned off instead of failing later.
                if (!CheckIfServiceRunning("Winmgmt"))
                {
                    Logger.LogWarning("WMI NOT RUNNING - can't check system and graphic card. Skipping it.");
                    App.isCheckOS = false;
                    App.isCheckGraphicCard = false;
                }

                // Old config files are deleted on every start, before SetConfig below may write a
                // new preset.
                DeleteOldConfig();

                if (App.isCheckOS)
                {
                    DetectOperatingSystem();
                    // Short-circuit: when isRunGame is already false, CheckOSCompability and its
                    // dialogs are not run. A false result keeps RunGame from being called in
                    // finally.
                    App.isRunGame = App.isRunGame && CheckOSCompability();
                }

                if (App.isCheckGraphicCard)
                {
                    CheckGraphicCard();
                }

                if (App.isCheckRazer)
                {
                    CheckRazerChromaDrivers();
                }

                if (App.isSetConfig)
                {
                    // _graphicCardDetector is set only by CheckGraphicCard, so it is null when
                    // graphic card checking was off or WMI was down.
                    if (_graphicCardDetector != null)
                    {
                        // Picks the highest preset over all cards by the enum's order, starting
                        // from LOW. Example: cards rated MEDIUM and HIGH give HIGH; an empty card
                        // list leaves LOW.
                        MelreNixChanger.Details details = MelreNixChanger.Details.LOW;
                        for (int i = 0; i < _graphicCardDetector.graphicCards.Count; ++i)
                        {
                            if (_graphicCardDetector.graphicCards[i].gameDetails > details)
                            {
                                Logger.Log("GPU details higher than " + details + " detected for GPU: " + _graphicCardDetector.graphicCards[i].name);
                                details = _graphicCardDetector.graphicCards[i].gameDetails;
                            }
                        }
                        // No overWrite argument, so App.overwriteConfig keeps whatever value it
                        // already has.
                        SetConfig(details);
                    }
                    else
                    {
                        Logger.LogWarning("Graphic cards not detected, cannot set proper configuration details.");
                        MessageBox.Show("Graphic card not detected, cannot set proper configuration.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Something wrong with the app." + e.ToString());
            }
            finally
            {
                Logger.Log("Trying to get WM.exe process");
                // Runs in finally, so the game is attached even when a check above threw, unless a
                // check cleared App.isRunGame.
                if (App.isRunGame)
                {
                    RunGame(_fullPath, args);
                }
            }
        }




        void CheckRazerChromaDrivers()
        {
            try
            {
                Logger.Log("Detecting Razer Synapse.");

                List<string> resultList = new List<string>();


                // Reads the 32-bit view of the machine-wide uninstall list. Every subkey whose
                // DisplayName contains the searched vendor text is collected with its
                // DisplayVersion, or -1 when that value is missing.
                string uninstallSubKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstallSubKey))
                {
                    // rk is null when the key does not exist; the resulting exception is caught by
                    // the outer handler and only logged.
                    foreach (string skName in rk.GetSubKeyNames())
                    {
                        using (RegistryKey sk = rk.OpenSubKey(skName))
                        {
                            // Per-subkey try: one unreadable entry is logged and the scan goes on
                            // with the next.
                            try
                            {
                                var dispNameObj = sk.GetValue("DisplayName");
                                string displayName = dispNameObj != null ? dispNameObj.ToString() : "null";
                                if (displayName.Contains("Razer"))
                                {
                                    var dispVerObj = sk.GetValue("DisplayVersion");
                                    string displayVersion = dispVerObj != null ? dispVerObj.ToString() : "-1";
                                    resultList.Add(displayName + " v: " + displayVersion);
                                    Logger.Log("Razer detected: " + displayName + " version: " + displayVersion);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.LogError("Error on detecting razer in registry: " + e.ToString());
                            }
                        }
                    }
                }

                // The results are only logged; nothing is returned or stored.
                if (resultList.Count == 0)
                {
                    Logger.Log("No Razer soft detected.");
                }
                else
                {
                    Logger.Log("Detected " + resultList.Count + " Razer Soft");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error on detecting razer: " + e.ToString());
            }
        }

        void CheckGraphicCard()
        {
            // Stores the detector so Start can choose a preset from its cards; each card's text is
            // appended to the hidden info label.
            _graphicCardDetector = new GraphicCardDetector();
            for (int i = 0; i < _graphicCardDetector.graphicCards.Count; ++i)
            {
                InfoLabel.Content += _graphicCardDetector.graphicCards[i].ToString() + "\n";
            }
        }
        /// <summary>
        /// Sets the global overwrite flag only when asked and never clears it, so after a manual
        /// preset click, later writes in this run also overwrite.
        /// </summary>
        void SetConfig(MelreNixChanger.Details details, bool overWrite = false)
        {
            if (overWrite)
            {
                App.overwriteConfig = true;
            }
            MelreNixChanger configChanger = new MelreNixChanger();
            configChanger.SetConfig(details);
        }
        void CheckForCrash(bool bAfterGame = false, int exitcode = 0)
        {
            // Returns at once when no dumps are found. Otherwise a modal dialog asks whether to
            // send, and bAfterGame picks the log text and is passed to the dialog.
            CrashDetector crashDetector = new CrashDetector();
            var bDetectedCrash = crashDetector.DetectCrashes();
            if (!bDetectedCrash)
            {
                return;
            }

            Logger.Log(bAfterGame ? "New crash dumps detected." : "Old crash dumps detected.");

            var crashDialog = new CrashDialog(bAfterGame);
            crashDialog.Activate();
            // ShowDialog blocks until the dialog closes; a true result means the user chose to
            // send.
            bool result = crashDialog.ShowDialog().Value;

            Logger.Log("Crash dialog shown");
            if (result)
            {
                // After a game run, a present game log sets App.isExeWithLogs, which the Packer
                // constructor reads to pick its L file-name prefix.
                if (bAfterGame && File.Exists(Logger.dcLogPath))
                {
                    Logger.Log("Found WM.log in: " + Logger.dcLogPath + " - Will delete WM.log after sending");
                    App.isExeWithLogs = true;
                }
                
                Logger.Log("User clicks SEND on crash dialog");

                // The dxdiag report is written to Logger.dxDiagLogPath before the uploads;
                // RunDxDiag can wait up to about 30 seconds for it.
                RunDxDiag();

                Logger.Log("Mail to respond to: " + crashDialog.mailTextBox.Text);
                Logger.Log("Additional information: " + crashDialog.additionalInfoTextBox.Text);
                Logger.Log("More info: Crash: [" + crashDialog.mailTextBox.Text + "] ver: " + App.buildVersion + "\nPC Name: " + Environment.MachineName);
          
                string logData = null;

                try
                {
                    // The details text is built only when the user changed the mail or info field
                    // from its localized default text.
                    if (crashDialog.mailTextBox.Text != Lockit.crash_dialog_temp_email || crashDialog.additionalInfoTextBox.Text != Lockit.crash_dialog_additional_info)
                    {
                        logData = "Mail to respond to: "
                            + crashDialog.mailTextBox.Text + "\nAdditional information: "
                            + crashDialog.additionalInfoTextBox.Text
                            + "\nMore info: Crash: [" + crashDialog.mailTextBox.Text + "] ver: " + App.buildVersion + "\nPC Name: " + Environment.MachineName;

                        
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Can't make new file: " + e.ToString());
                }

                // Dumps and the extra info are sent separately, each only if its detector flag is
                // set. The dumps are then moved into the sent folder, or into the old-crash folder
                // when the user declined.
                if (crashDetector.bCrashDetected)
                {
                    crashDetector.SendToFTP();
                }
                if (crashDetector.bIsVeryImportantInfoDetected)
                {
                    crashDetector.SendVeryImportantInfoToFTP();
                }
                crashDetector.MoveOldCrashDumps(CrashDetector._sentCrashDirName);
            }
            else
            {
                Logger.Log("User dont't want to send crash information");
                crashDetector.MoveOldCrashDumps(CrashDetector._oldCrashDirName);
            }

            // The game log is deleted whether or not the user agreed to send.
            if (File.Exists(Logger.dcLogPath))
            {
                Logger.Log("Found WM.log in: " + Logger.dcLogPath + " - Deleting it now - it's after send");
                File.Delete(Logger.dcLogPath);
            }
         }

        void CheckForInfoFile(bool bAfterGame = false, int exitcode = 0)
        {
        }


        private void TestFTPButton_Click()
        {

            // Uploads the launcher log, found one level above the base directory under Saved\Logs.
            FTP.SendToFTP(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Saved\\Logs\\MelreNix.log"));
        }

        private void TestPCButton_Click(object sender, RoutedEventArgs e)
        {
            var winInfoMopify = new GatherInfoWindow();
            winInfoMopify.Activate();
            winInfoMopify.ShowDialog();
        }




        /// <summary>
        /// Builds a WQL query for one property and returns the first non-null value, converted with
        /// Convert.ChangeType. Example: Win32_OperatingSystem and Caption run SELECT Caption FROM
        /// Win32_OperatingSystem. With no value, string gives null, while for int
        /// Convert.ChangeType(null, int) throws InvalidCastException, which DetectOperatingSystem
        /// catches.
        /// </summary>
        T GetComponent<T>(string wmi, string propertyName)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + wmi);
            foreach (ManagementObject msObject in searcher.Get())
            {
                if (msObject[propertyName] != null)
                {
                    return (T)Convert.ChangeType(msObject[propertyName], typeof(T));
                }
            }
            return (T)Convert.ChangeType(null, typeof(T));
        }

        void DetectOperatingSystem()
        {
            // One failed query stops the rest; fields read before the failure keep their values
            // and the others stay default, which CheckOSCompability checks for.
            try
            {
                Logger.Log("Detecting OS.");
                _osVersion.name = GetComponent<string>("Win32_OperatingSystem", "Caption");
                _osVersion.version = GetComponent<string>("Win32_OperatingSystem", "Version");
                _osVersion.majorServicePack = GetComponent<int>("Win32_OperatingSystem", "ServicePackMajorVersion");
                _osVersion.minorServicePack = GetComponent<int>("Win32_OperatingSystem", "ServicePackMinorVersion");
                _osVersion.OSArchitecture = GetComponent<string>("Win32_OperatingSystem", "OSArchitecture");

                Logger.Log("OS detected: " + _osVersion.ToString());
            }
            catch (Exception e)
            {
                Logger.LogError("Error on detecting operating system. " + e.ToString());
            }
        }
        /// <summary>
        /// Attaches to the already running game by process ID and polls it every second.
        /// GetProcessById throws when the ID is not running, which counts as not found.
        /// </summary>
        void RunGame(string path, string arg)
        {
            Logger.Log("Trying to get 63 Days process ID");
            try
            {
                runningGameProcess = Process.GetProcessById(App.DCProcId);
            }
            catch (ArgumentException)
            {
                runningGameProcess = null;
            }
            // Without a process there is nothing to watch, so the app shuts down; the return keeps
            // the timer from being set up.
            if (runningGameProcess == null)
            {
                Logger.LogError("Process not found. Was looking for Process with ID: " + App.DCProcId + "\nExiting MelreNix");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // A second call reuses the timer: a stopped one is re-enabled, and a running one is
            // left as is and logged.
            if (runningGameTimer == null)
            {
                // 1000 ms interval; Elapsed runs CheckIfProcessStillRunning on a thread-pool
                // thread.
                runningGameTimer = new System.Timers.Timer(1000);
                runningGameTimer.Elapsed += CheckIfProcessStillRunning;
                runningGameTimer.Enabled = true;
            }
            else if (!runningGameTimer.Enabled)
            {
                runningGameTimer.Enabled = true;
            }
            else
            {
                Logger.LogError("Timer exists and running but StartGame just been clicked. :(");
            }
        }
        /// <summary>
        /// Called on the UI thread through the dispatcher. The crash check runs with bAfterGame
        /// true, and the app always shuts down afterwards, even when the check throws.
        /// </summary>
        void Ancestors_Exited()
        {
            try
            {
                InfoLabel.Content += "\n63 Days exited.";
                Logger.Log("63 Days exited.");
                CheckForCrash(true, 0);
            }
            catch (Exception e)
            {
                Logger.LogError("Error after exiting 63 Days. Exception: " + e.ToString());
            }
            finally
            {
                Application.Current.Shutdown();
            }

        }

        bool CheckOSCompability()
        {
            // A default struct or an empty name means DetectOperatingSystem failed or did not run;
            // the game is then allowed to start rather than blocked.
            if (_osVersion.Equals(default(OSVersion)) || string.IsNullOrEmpty(_osVersion.name))
            {
                Logger.LogWarning("There's something wrong with OS Check. The OS Version is default. Skipping compability check.");
                return true;
            }
            try
            {
                Logger.Log("Check if OS is compatible with 63 Days");
                Logger.Log("Architecture: " + _osVersion.OSArchitecture);
                // Any architecture text containing 32 blocks the start with a warning; this path
                // returns false without shutting down here.
                if (_osVersion.OSArchitecture.Contains("32"))
                {
                    Logger.Log("Detected OS architecture (" + _osVersion.OSArchitecture + ") is NOT COMPATIBLE with 63 Days");
                    MessageBox.Show(Lockit.os_architecture_32_bit_warning, Lockit.unknown_start_error, MessageBoxButton.OK);
                    return false;
                }
                if (_osVersion.name.Contains("Windows 7"))
                {
                    Logger.Log("Windows 7 detected.");
                    // Windows 7 needs service pack 1. Both answers end the app, and Yes only opens
                    // the download page first. Example: SP 0 gives the prompt, SP 1 passes.
                    if (_osVersion.majorServicePack < 1)
                    {
                        Logger.Log("Display SP1 download info.");
                        MessageBoxResult result = MessageBox.Show(Lockit.win7_missing_sp + "\n" + Lockit.win7_sp1_download_confirm, Lockit.win7_missing_sp_window_title, MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.No)
                        {
                            Logger.Log("Shutdown app - user chooses not to download SP1.");
                        }
                        else if (result == MessageBoxResult.Yes)
                        {
                            Logger.Log("RunBrowser with Win 7 SP1 download");
                            RunBrowser(Path.Combine(win7SP1DownloadURL1, Thread.CurrentThread.CurrentUICulture.ToString(), win7SP1DownloadURL2));
                        }
                        System.Windows.Application.Current.Shutdown();
                        return false;
                    }
                    Logger.Log("SP 1 or higher detected. 63 Days should run.");
                }


                else if (_osVersion.name.Contains("Vista"))
                {
                    Logger.Log("Vista detected.");
                    // Vista needs service pack 2; below that a notice is shown and the app shuts
                    // down.
                    if (_osVersion.majorServicePack < 2)
                    {
                        Logger.Log("Display SP2 download info.");
                        MessageBox.Show(Lockit.vista_missing_sp);
                        System.Windows.Application.Current.Shutdown();
                        return false;
                    }
                    Logger.Log("SP 2 or higher detected. 63 Days should run.");
                }
            }
            catch (Exception e)
            {
                // Errors during the check are logged, and the method still returns true so the
                // game may start.
                Logger.LogError("Error when checking OS compability. " + e.ToString() + e.StackTrace);
            }
            return true;
        }

  

        private void DeleteOldConfig()
        {
            // Deletes config files through the changer; which files are removed is decided there.
            MelreNixChanger configChanger = new MelreNixChanger();
            configChanger.DeleteConfigFiles();
        }
        private void RunBrowser(string url)
        {
            // Opens the URL with the shell's default handler.
            Process.Start(url);
        }

        bool CheckIfServiceRunning(string serviceName)
        {
            bool bRetVal = false;
            try
            {

                // Scans every installed service; the result is true only if the named one is in
                // the Running state. Any failure while listing yields false.
                var services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName == serviceName && (service.Status == ServiceControllerStatus.Running))
                    {
                        bRetVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Service control failed. " + e.ToString());
            }

            return bRetVal;
        }

        void RunDxDiag()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            
            if (IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
            {
                Logger.Log("DX Diag detected 64 bit OS");
            }
            else
            {
                Logger.Log("DX Diag detected 32 bit OS");
            }

            // Always starts dxdiag from SysWOW64 under the Windows folder.
            info.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"SysWOW64\dxdiag.exe");
            string logDir = Logger.dxDiagLogPath;

            Logger.Log("Trying to run DxDiag: " + info.FileName + " and write it's log to: " + logDir);

            Stopwatch sw = new Stopwatch();
            try
            {
                
                // /t makes dxdiag write its text report to the given file.
                info.Arguments = "/t " + logDir;
                // dxdiag instances running before the launch are counted, so the loop below can
                // wait until only that many remain.
                Process[] prox = Process.GetProcessesByName("dxdiag");
                int amountOfProx = prox.Length;

                using (var p = Process.Start(info))
                {
                    int TimeoutMsec = 15000;
                    sw.Start();
                    Logger.Log("prc id: " + p.Id + " name: " + p.ProcessName);

                    // First wait: up to 15 s for the started process to exit; a timeout is only
                    // logged here.
                    var exitedInTime = p.WaitForExit(TimeoutMsec);
                    Logger.Log("Process Execution time: " + sw.ElapsedMilliseconds);
                    Logger.Log("DX Diag returned with: " + (exitedInTime ? "Success " + p.ExitCode : "Failure(Timeout)"));
                    


                    // Second wait: polls every 100 ms while more dxdiag processes exist than
                    // before the launch, and throws after another 15 s. Example: one instance
                    // before and two after the start; the loop ends once the count drops back to
                    // one.
                    prox = Process.GetProcessesByName("dxdiag");
                    sw.Restart();
                    while (prox.Length > amountOfProx)
                    {
                        prox = Process.GetProcessesByName("dxdiag");
                        
                        Thread.Sleep(100);
                        if (sw.ElapsedMilliseconds > TimeoutMsec)
                        {
                            throw new TimeoutException("The dxdiag log wasn't generated in " + TimeoutMsec + " miliseconds.");
                        }
                    }
                    sw.Stop();
                    Logger.Log("DX Diag log generation time: " + sw.ElapsedMilliseconds);
                    // ExitCode is read only after the waits; if the process has still not exited
                    // it throws, and like every error here that is only logged.
                    if (p.ExitCode != 0)
                    {
                        throw new Exception("DXDIAG failed with exit code " + p.ExitCode);
                    }
                    // The report is read only to log its length, as a sign that it was written.
                    string dxdiaglog = File.ReadAllText(logDir);
                    Logger.Log("DX Diag text length: " + dxdiaglog.Length);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("DxDiag Log failed. " + e.ToString() + " Elapsed time: " + sw.ElapsedMilliseconds);
            }
        }
















        private void Grid_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
        }
        private void CheckIfProcessStillRunning(object source, ElapsedEventArgs e)
        {
            // Runs on the timer thread, so label updates go through Dispatcher.Invoke.
            if (!runningGameProcess.HasExited)
            {
                Dispatcher.Invoke(() => InfoLabel.Content = "\n63 Days RUNNING  " + runningGameProcess.ToString());
                Thread.Sleep(1000);
            }
            else
            {
                Logger.Log("63 Days process no longer running.");
                Dispatcher.Invoke(() => InfoLabel.Content = "\n63 Days no longer running");
                // Disabling first stops further ticks before the exit handling and shutdown run on
                // the UI thread.
                runningGameTimer.Enabled = false;
                Dispatcher.Invoke(() => Ancestors_Exited());
            }
        }

        private void TestRazerButton_Click()
        {
            CheckRazerChromaDrivers();
        }

        private void DetectFatalErrorWindowButton_Click(object sender, RoutedEventArgs e)
        {

            // The first click scans all processes by window title and caches the game process in
            // DCProc; once it is cached, clicks only test Responding. The message shows what was
            // found plus the scan time in ms, or 0 when no scan ran.
            Stopwatch sw = Stopwatch.StartNew();

            string f = "";
            float timeEllapsed = 0;
            if (DCProc == null)
            {
                Process[] processlist = Process.GetProcesses();

                foreach (Process theprocess in processlist)
                {
                    if (theprocess.MainWindowTitle.Contains("UE4-WM"))
                    {
                        f += "\nFatal error found  ";
                    }
                    if (theprocess.MainWindowTitle.Contains("63 Days"))
                    {
                        f += "\n63 Days found  ";
                        DCProc = theprocess;
                    }
                }

                sw.Stop();
                timeEllapsed = sw.ElapsedMilliseconds;
            }
            else
            {
                if (DCProc.Responding)
                {
                    f += "\n63 Days lives " + "";
                }
            }
            MessageBox.Show(f + timeEllapsed);
        }
    }
}
