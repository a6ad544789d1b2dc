/*
 * Runs the launcher's startup: it sets up logging, repairs a corrupted per-user configuration and
 * makes sure only one launcher runs while no game process does. It then reads the build version
 * and parses command-line switches into static flags that the rest of the program reads.
 * App_Startup drives these steps in a fixed order and opens MainWindow only when crash reporting
 * is enabled; otherwise it shuts down. The static fields are shared global state that
 * ParseArguments mostly fills, so code reading isGogMode, DCProcId, DCPlatform or the gather flags
 * must run after it. The mutex taken at startup is released in the Exit handler, which also closes
 * the log.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using MelreNix.Properties;
using System.Diagnostics;

namespace MelreNix
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// ProjectName is spliced into the executable paths below, so win64Path becomes
        /// ..\WM\Binaries\Win64\WM-Win64-Shipping.exe.
        /// </summary>
        public const string ProjectName = "WM";
        public const string PrefixProjectName = "63Days";
        public const string ProjectFriendlyName = "63 Days";
        /// <summary>
        /// Relative to the launcher's base directory; GetBuildVersion combines the two before
        /// reading.
        /// </summary>
        private const string buildVersionPath = @"..\WM\Binaries\build.version";
        public static string appVersion = "1.02";
        public static bool isCheckOS = false;
        public static bool isCheckGraphicCard = false;
        public static bool isCheckRazer = false;
        public static bool isRunGame = true;
        public static bool isSetConfig = false;
        public static bool isMaximized = false;
        public static bool overwriteConfig = false;
        /// <summary>
        /// Defaults to true, but ParseArguments clears it unless -enablecrashreports is given, and
        /// App_Startup opens the main window only while it stays true.
        /// </summary>
        public static bool isCheckCrash = true;
        public static bool isFakeCrash = false;
        public static bool isExeWithLogs = false;
        /// <summary>
        /// IsActualVersion compares this against the integer stored in Settings.Default.Version.
        /// </summary>
        public static Version currentVersion = Version.Initial;

        /// <summary>
        /// Set by ParseArguments from -gog_mode or -steam_mode; the CrashDetector constructor reads
        /// it to choose its paths, so arguments must be parsed before that constructor runs.
        /// </summary>
        public static bool isGogMode = false;
        /// <summary>
        /// Filled from a -proc_id=N argument; stays -1 when no such argument appears.
        /// </summary>
        public static int DCProcId = -1;
        /// <summary>
        /// Copied into Packer.PackerDCPlatform at the end of ParseArguments, so Packer receives
        /// UNKNOWN when no -dcplatform argument is given.
        /// </summary>
        public static string DCPlatform = "UNKNOWN";
        /// <summary>
        /// The two gather flags decide whether CrashDetector.SendToFTP adds the player profile and
        /// the savegame being loaded to the crash archive.
        /// </summary>
        public static bool bGatherProfile = false;
        public static bool bGatherSavegame = false;

        public static string buildVersion;
        public static string win64Path = @"..\WM\Binaries\Win64\" + ProjectName + "-Win64-Shipping.exe";
        public static string win64PathTest = @"..\WM\Binaries\Win64\" + ProjectName + "-Win64-Test.exe";
        public static string win64GOGPath = @"..\WM\Binaries\GOG64\" + ProjectName + "-Gog64-Shipping.exe";
        public static string win64GOGPathTest = @"..\WM\Binaries\GOG64\" + ProjectName + "-Gog64-Test.exe";
        public static string binDirGOG = @"..\WM\Binaries\GOG64";
        /// <summary>
        /// Held for the life of the process so later launches find it through Mutex.OpenExisting;
        /// Current_Exit closes it.
        /// </summary>
        private Mutex mainMutex;

        public enum Version
        {
            Initial = 0
        }

        /// <summary>
        /// Order matters: Logger.Init comes before any Log call, the config repair runs before
        /// anything reads Settings, and ParseArguments fills the static flags before MainWindow is
        /// built. Exceptions are only logged, never rethrown.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Subscribed first so the mutex and log are released even when startup ends in one
                // of the Shutdown calls below.
                Current.Exit += Current_Exit;
                Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // LookForGogMode also lowercases e.Args in place, and ParseArguments and
                // MainWindow later see that same lowercased array.
                Logger.Init(LookForGogMode(e));

                Logger.Log("MelreNix starts.");
                CheckSettings();
                   // True only when this process may go on: it owns a freshly created mutex, or no
                   // game runs and all other launcher instances could be closed.
                   var startSteam = CheckMutex();
                   if (startSteam)
                   {
                       buildVersion = GetBuildVersion();
                       ParseArguments(e);
                       if (isCheckCrash)
                       {
                           var win = new MainWindow(e);
                           win.Show();
                       }
                       else
                       {
                           Shutdown();
                       }
                   }
                   else
                   {
                       Shutdown();
                   }
            }
            catch (ConfigurationErrorsException err)
            {
                // Reached when a configuration error surfaces after CheckSettings has already
                // tried to delete the file.
                Logger.Log("Error in configuration file after delete. ( " + err.Filename + ") - " + err);
            }
            catch (Exception err)
            {
                Logger.Log("Unknown error!! - " + err);
            }
        }

        /// <summary>
        /// Opening the per-user configuration serves as a probe: a corrupted file makes it throw,
        /// and the file named in the exception, or else in its inner exception, is deleted so
        /// settings start again from defaults. Returns true only when a file was actually deleted;
        /// any failure while deleting is logged and yields false.
        /// </summary>
        public static bool CheckSettings()
        {
            var needsToRun = false;

            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException e)
            {
                try
                {
                    Logger.Log("Error in configuration file, trying to delete it. ( " + e.Filename + ") - " + e);

                    string filePath = String.Empty;
                    if (!string.IsNullOrEmpty(e.Filename))
                    {
                        filePath = e.Filename;
                    }
                    else if (e.InnerException is ConfigurationErrorsException innerException && !string.IsNullOrEmpty(innerException.Filename))
                    {
                        filePath = innerException.Filename;
                    }

                    Logger.Log("Config file path: " + filePath);

                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    {
                        var fileInfo = new FileInfo(filePath);
                        // Created before the delete so that, if the file still exists right after
                        // File.Delete, WaitForChanged can block until the deletion is reported.
                        var fileWatcher = new FileSystemWatcher(fileInfo.Directory.FullName, fileInfo.Name);

                        File.Delete(filePath);
                        needsToRun = true;

                        if (File.Exists(filePath))
                            fileWatcher.WaitForChanged(WatcherChangeTypes.Deleted);
                    }
                }
                catch (Exception err)
                {
                    Logger.Log("ERROR when trying to delete corrupted config file: " + err);
                }
            }

            if (needsToRun) Logger.Log("Config file deleted and reseted.");
            else Logger.Log("Config file is ok.");

            return needsToRun;
        }

        /// <summary>
        /// Logger.Close sits in finally so the log is closed even when closing the mutex throws,
        /// for example when mainMutex was never assigned.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                mainMutex.Close();
            }
            catch (Exception exception)
            {
                Logger.LogError("Error on closing app. " + exception);
            }
            finally
            {
                Logger.Log("Closing app.");
                Logger.Close();
            }
        }
/// <summary>
/// The mutex is named after the AppDomain friendly name. If it already exists, or is created
/// without initial ownership, the method checks for running Steam and GOG game processes and gives
/// up if either runs. Otherwise it asks every other launcher process to close its main window,
/// waits for each to exit, pauses 250 ms, and succeeds only if exactly one launcher process
/// remains.
/// </summary>
[STAThread]
        private bool CheckMutex()
        {
            var result = false;
            bool alreadyExisted = false;

            try
            {
                // OpenExisting throws when no such mutex exists; for a first instance that is the
                // expected path and is only logged.
                mainMutex = Mutex.OpenExisting(AppDomain.CurrentDomain.FriendlyName);
                alreadyExisted = true;
            }
            catch (Exception e)
            {
                Logger.Log("Mutex doesn't exists.  " + e.Message);
            }


            if (!alreadyExisted)
            {
                // result is true when this call created the mutex and holds its initial ownership.
                mainMutex = new Mutex(true, AppDomain.CurrentDomain.FriendlyName, out result);
                Logger.Log("New mutex: " + result);
            }


            if (!result || alreadyExisted)
            {
                if (Process.GetProcessesByName("WM-Win64-Shipping").Length == 0)
                {
                    Logger.Log("WM (Steam) not running.");
                    if (Process.GetProcessesByName("WM-GOG64-Shipping").Length == 0)
                    {
                        Logger.Log("WM (GOG) not running.");

                        var appProcesses = Process.GetProcessesByName("MelreNix");
                        var currentProcess = Process.GetCurrentProcess();
                        Logger.Log("Current Process id: " + currentProcess.Id + "  MelreNixs running: " + appProcesses.Length);

                        if (appProcesses.Length > 1)
                        {
                            foreach (var process in appProcesses)
                            {
                                if (process.Id != currentProcess.Id)
                                {
                                    process.CloseMainWindow();
                                    // WaitForExit has no timeout, so startup blocks until each
                                    // other launcher has ended.
                                    process.WaitForExit();
                                }
                            }
                        }

                        Thread.Sleep(250);

                        // This recount decides the result: exactly one remaining MelreNix process
                        // can only be the current one.
                        appProcesses = Process.GetProcessesByName("MelreNix");
                        Logger.Log("Current Process id: " + currentProcess.Id + "  MelreNixs running after close: " + appProcesses.Length);

                        if (appProcesses.Length == 1)
                        {
                            result = true;
                        }
                    }
                    else Logger.Log("WM (GOG) already running. Skipping run.");
                }
                else Logger.Log("WM (Steam) already running. Skipping run.");
            }

            return result;
        }

        /// <summary>
        /// Only logs the free bytes on the root of the drive holding the system directory, e.g. C:\
        /// for C:\Windows\system32; an IOException goes to the console, not the log.
        /// </summary>
        private void CheckFreeSpace()
        {
            try
            {
                Logger.Log("Checking free space available on system disk");
                var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "");
                long spaceAvailable = drive.AvailableFreeSpace;
                Logger.Log("Free space on system drive: " + spaceAvailable);
            }
            catch (IOException e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Arguments are compared in lowercase. The switches are exact-element matches, while
        /// -proc_id and -dcplatform are substring matches whose value is the text after the last
        /// '='. An exception is logged and skips every switch not yet handled.
        /// </summary>
        private void ParseArguments(StartupEventArgs args)
        {
            try
            {
                Logger.Log("Parsing arguments. Args num: " + args.Args.Length);

                for (int i = 0; i < args.Args.Length; i++)
                {
                    args.Args[i] = args.Args[i].ToLower();
                    Logger.Log("Parsing argument: " + args.Args[i]);
                }

                // When both -gog_mode and -steam_mode appear, the Steam block runs second and
                // leaves isGogMode false.
                if (args.Args.Contains("-gog_mode"))
                {
                    Logger.Log("GOG MODE");
                    isGogMode = true;
                    for (int i = 0; i < args.Args.Length; i++)
                    {
                        if (args.Args[i].Contains("-proc_id"))
                        {
                            // For -proc_id=4321 the value is 4321; without '=' the whole argument
                            // comes back, TryParse fails and DCProcId becomes 0.
                            string splittedArgs = args.Args[i].Split('=').Last();
                            
                            if (Int32.TryParse(splittedArgs, out DCProcId))
                            {
                                Logger.Log("WM proc id succesfully parsed to int: " +DCProcId);
                            }
                            else
                            {
                                Logger.LogError("WM proc id is not recognized: " +splittedArgs);
                            }
                        }
                        else if(args.Args[i].Contains("-dcplatform"))
                        {
                            try
                            {
                                DCPlatform = args.Args[i].Split('=').Last();
                            }
                            catch (Exception)
                            {
                                DCPlatform = "UNKNOWN";
                            }
                        }
                    }
                }
                // Same scan as the GOG block; a later matching argument overwrites a DCProcId or
                // DCPlatform set earlier.
                if (args.Args.Contains("-steam_mode"))
                {
                    Logger.Log("STEAM MODE");
                    isGogMode = false;
                    for (int i = 0; i < args.Args.Length; i++)
                    {
                        if (args.Args[i].Contains("-proc_id"))
                        {
                            string splittedArgs = args.Args[i].Split('=').Last();
                            
                            if (Int32.TryParse(splittedArgs, out DCProcId))
                            {
                                Logger.Log("WM proc id succesfully parsed to int: " +DCProcId);
                            }
                            else
                            {
                                Logger.LogError("WM proc id is not recognized: " +splittedArgs);
                            }
                        }
                        else if(args.Args[i].Contains("-dcplatform"))
                        {
                            try
                            {
                                DCPlatform = args.Args[i].Split('=').Last();
                            }
                            catch (Exception)
                            {
                                DCPlatform = "UNKNOWN";
                            }
                        }
                    }
                }
                
                Packer.PackerDCPlatform = DCPlatform;

                if (args.Args.Contains("-setconfig"))
                {
                    // FirstRun is changed in memory only; this method does not call Save.
                    Settings.Default.FirstRun = true;
                    overwriteConfig = true;

                    Logger.Log("Argument setconfig detected, forcing anotherWM auto configuration.");
                }

                if (args.Args.Contains("-fakelaunchercrash"))
                {
                    isFakeCrash = true;
                    Logger.Log("Argument fakecrash detected, the launcher will raise an exception.");
                }

                // Crash reporting stays on only when -enablecrashreports is present and
                // -nocrashreport is not.
                if (args.Args.Contains("-nocrashreport") || !args.Args.Contains("-enablecrashreports"))
                {
                    isCheckCrash = false;
                    Logger.Log("Argument NO CRASH REPORT detected, the launcher will not ask user for crash reports (so it's totally useless).");
                }

                // The |= keeps any true value these statics already hold.
                bGatherProfile |= args.Args.Contains("-dcgatherplayerprofile");
                bGatherSavegame |= args.Args.Contains("-dcgathersavegame");
                
                Logger.Log("bGatherProfile: " + bGatherProfile + " bGatherSavegame: " + bGatherSavegame);
            }
            catch (Exception e)
            {
                Logger.Log("Error when parsing arguments: " + args + "\nError: " + e);
            }
        }

        /// <summary>
        /// Returns the first line of the build.version file, which may itself be empty. An empty
        /// file, a missing file or an exception each yield a fixed placeholder text instead, so the
        /// result is never null, and the outcome is always logged in finally.
        /// </summary>
        private string GetBuildVersion()
        {
            string bildVersion = "";
            try
            {
                string pathWithBuildVersion = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, buildVersionPath);
                if (File.Exists(pathWithBuildVersion))
                {
                    var lines = File.ReadAllLines(pathWithBuildVersion);
                    if (lines.Length > 0)
                        bildVersion = lines[0];
                    else
                    {
                        bildVersion = "Build Unknown";
                        Logger.LogError("Build version file is empty");
                    }
                }
                else
                {
                    Logger.LogError("Can't find file: " + pathWithBuildVersion);
                    bildVersion = "Can't find file";
                }
            }
            catch (Exception e)
            {
                Logger.Log("Something went wrong when trying to get build version.\n" + e);
                bildVersion = "Unknown error";
            }
            finally
            {
                Logger.Log("Build version: " + bildVersion);
            }

            return bildVersion;
        }

        /// <summary>
        /// Test hook for -fakelaunchercrash: when the flag is set, dereferencing null throws a
        /// NullReferenceException at the call site; otherwise nothing happens.
        /// </summary>
        public static void FakeCrash()
        {
            if (isFakeCrash)
            {
                object nullObject = null;
                nullObject.ToString();
            }
        }

        /// <summary>
        /// Casts the stored integer Settings.Default.Version to the Version enum and returns true
        /// only when it equals currentVersion; a mismatch or any exception while reading the
        /// setting returns false.
        /// </summary>
        public bool IsActualVersion()
        {
            var result = false;
            try
            {
                Logger.Log("Checking old and current version of DC Launcher.");

                Logger.Log("Actual version = " + currentVersion);
                var oldVersion = (Version) Settings.Default.Version;
                Logger.Log("Old version = " + oldVersion);

                if (oldVersion == currentVersion) return true;
            }
            catch (Exception e)
            {
                Logger.Log("Error when comparing versions. " + e);
            }

            return result;
        }

        /// <summary>
        /// Has the EventHandler signature and only writes a log line.
        /// </summary>
        private void Ancestors_Exited(object sender, EventArgs e) { Logger.Log("AppWM exited."); }

        /// <summary>
        /// Lowercases e.Args in place, so later readers of the array see lowercase text, and
        /// returns true only when some element equals -gog_mode; an exception is logged and gives
        /// false.
        /// </summary>
        private bool LookForGogMode(StartupEventArgs args)
        {
            try
            {
                for (int i = 0; i < args.Args.Length; i++)
                {
                    args.Args[i] = args.Args[i].ToLower();
                }

                if (args.Args.Contains("-gog_mode"))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error when parsing arguments: " + args + "\nError: " + e);
            }

            return false;
        }
    }
}
