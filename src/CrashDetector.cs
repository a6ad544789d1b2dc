/*
 * Finds crash dumps left by the game, uploads them together with logs and configuration files, and
 * afterwards moves or deletes them. DetectCrashes sets the two detection flags and fills
 * Packer.revision and Packer.additionalInfo from the first dump's name; SendVeryImportantInfoToFTP
 * acts only after that flag has been set. Each upload builds an archive or file and hands it to
 * FTP.SendToFTP. The crash folder path is a static field that the constructor rewrites in GOG
 * mode, so every instance shares it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MelreNix.Properties;

namespace MelreNix
{
    internal class CrashDetector
    {
        /// <summary>
        /// Static and rewritten by each constructor call in GOG mode, so all instances and any
        /// other reader see the last value written.
        /// </summary>
        public static string _fullCrashPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            @"WM\Saved\Crashes");

        private const string _profileName = "WMPlayerProfile.wmsav";
        public static readonly string _oldCrashDirName = "OldCrashes";
        public static readonly string _sentCrashDirName = "Sent";
        public bool bCrashDetected;
        public bool bIsVeryImportantInfoDetected;
        private const string _veryImportantInfoExtension = ".dcinfo";
        /// <summary>
        /// The profile lies one level above the base directory in both modes, while the crash and
        /// config paths move up only in GOG mode.
        /// </summary>
        private string _fullProfilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,@"..\WM\Savegames\" + _profileName);

        // ReSharper disable once StringLiteralTypo
        private string _fullConfigPath1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            @"WM\Saved\Config\WindowsNoEditor\Engine.ini");

        private string _fullConfigPath2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            @"WM\Saved\Config\WindowsNoEditor\GameUserSettings.ini");

        private string _fullPath2 = AppDomain.CurrentDomain.BaseDirectory;

        // ReSharper disable once StringLiteralTypo
        private string _fullConfigFileName1 = "Engine.ini";

        private string _fullConfigFileName2 = "GameUserSettings.ini";
        private string _veryImportantInfoName = "DC_VeryImportant.dcinfo";
        private string _veryImportantInfoFullPath = "";

        /// <summary>
        /// Reads App.isGogMode, so ParseArguments must have run first. In GOG mode the crash and
        /// config paths move from &lt;base&gt;\WM\Saved to &lt;base&gt;\..\WM\Saved, and the dcinfo
        /// path is derived afterwards so it follows the chosen crash folder.
        /// </summary>
        public CrashDetector()
        {
            if (App.isGogMode)
            {
                string pathWithType = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    @"..\WM\Saved");
                _fullCrashPath = pathWithType + @"\Crashes";
                
                _fullConfigPath1 = pathWithType + @"\Config\WindowsNoEditor\Engine.ini";
                _fullConfigPath2 = pathWithType + @"\Config\WindowsNoEditor\GameUserSettings.ini";
            }

            Logger.Log("Crash path: " + _fullCrashPath);
            _veryImportantInfoFullPath = Path.Combine(_fullCrashPath, _veryImportantInfoName);
        }

        public bool DetectCrashes()
        {
            Logger.Log("Searching for old crash dumps in: " + _fullCrashPath);

            if (Directory.Exists(_fullCrashPath))
            {
                // The search is recursive, and any dump whose full path contains OldCrashes or
                // Sent is excluded, so already archived dumps are not counted.
                var dirInfo = Directory.GetFiles(_fullCrashPath, "*.dmp", SearchOption.AllDirectories)
                    .Where(d => !d.Contains(_oldCrashDirName) && !d.Contains(_sentCrashDirName)).ToArray();

                if (dirInfo.Length > 0)
                {
                    // Only the first dump's name is parsed. Name_rev_x_y.dmp splits into Name,
                    // rev, x and y.dmp, giving revision rev and additionalInfo _x_y. A_B.dmp gives
                    // revision B.dmp, extension included, and leaves additionalInfo unchanged.
                    List<string> target = Path.GetFileName(dirInfo[0]).Split('_').ToList();

                    if (target.Count > 1) Packer.revision = target[1];

                    // ReSharper disable once ForCanBeConvertedToForeach
                    for (var i = 2; i < target.Count; i++)
                    {
                        if (i == 2)
                        {
                            Packer.additionalInfo = "";
                        }
                        Packer.additionalInfo = Packer.additionalInfo + "_" + target[i].Split('.').First();
                    }
                }

                // The flags are updated only when the crash folder exists; otherwise they keep
                // their previous values and the method returns false.
                bCrashDetected = dirInfo.Length > 0;

                bIsVeryImportantInfoDetected = File.Exists(_veryImportantInfoFullPath);
                Logger.Log("Very important info detected: " + bIsVeryImportantInfoDetected);

                return bCrashDetected || bIsVeryImportantInfoDetected;
            }

            Logger.LogError("Directory: " + _fullCrashPath + " doesn't exists");
            return false;
        }

        /// <summary>
        /// Collects the crash folder, the log folder, the optional active_tc file and both config
        /// files. Depending on App.bGatherProfile and App.bGatherSavegame it also adds the player
        /// profile and loading savegames, then uploads the finished archive. Failures are logged as
        /// warnings, and Packer's temporary zips are deleted in finally whether or not the upload
        /// ran.
        /// </summary>
        public void SendToFTP()
        {
            var packer = new Packer();

            try
            {
                packer.AddDirectoryToZip(_fullCrashPath);
                packer.AddDirectoryToZip(Logger.logDirectoryPath);
                
                var userPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\WM\Saved\";
                var fileName = "active_tc";
                userPath = Path.Combine(userPath, fileName);
                if (File.Exists(userPath))
                {
                    packer.AddFileToZip(userPath, fileName);
                }
                
                packer.AddFileToZip(_fullConfigPath1, _fullConfigFileName1);
                packer.AddFileToZip(_fullConfigPath2, _fullConfigFileName2);
                if (App.bGatherProfile)
                {
                    packer.AddFileToZip(_fullProfilePath, _profileName);
                }

                if (App.bGatherSavegame)
                {
                    List<string> crashPathListOfDir =
                        new List<string>(Directory.EnumerateDirectories(_fullCrashPath));

                    // Each crash subfolder's runtime XML is read line by line. A
                    // GIsLoadingSaveGame value of 1 or 2 on any line marks a save as loading, and
                    // the last GDCSavegamePathThatIsCurrentlyLoading line supplies the path once
                    // its tags are stripped. The save is added only when both are found and the
                    // file exists.
                    foreach (var directoryName in crashPathListOfDir)
                    {
                        bool bIsSavegameLoading = false;
                        string saveGamePath = "";
                        string context_runtime_file = directoryName + @"\CrashContext.runtime-xml";
                        if (File.Exists(context_runtime_file))
                        {
                            foreach (var line in File.ReadAllLines(context_runtime_file))
                            {
                                bIsSavegameLoading |= line.Contains("<GIsLoadingSaveGame>1</GIsLoadingSaveGame>") ||
                                                      line.Contains("<GIsLoadingSaveGame>2</GIsLoadingSaveGame>");
                                if (line.Contains("<GDCSavegamePathThatIsCurrentlyLoading>"))
                                {
                                    saveGamePath = line;
                                    saveGamePath = saveGamePath.Trim();
                                    saveGamePath =
                                        saveGamePath.Replace("<GDCSavegamePathThatIsCurrentlyLoading>", "");
                                    saveGamePath = saveGamePath.Replace("</GDCSavegamePathThatIsCurrentlyLoading>", "");
                                }
                            }
                        }

                        if (bIsSavegameLoading && File.Exists(saveGamePath))
                        {
                            packer.AddFileToZip(saveGamePath, Path.GetFileName(saveGamePath));
                        }
                    }
                }

                var outZip = packer.FinalizePacking();
                // FTP.SendToFTP logs its own failures, so a failed upload does not reach the catch
                // below.
                FTP.SendToFTP(outZip);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Sending crash info failed. Exception: " + e);
            }
            finally
            {
                packer.DeleteZipFiles();
            }
        }

        /// <summary>
        /// Does nothing unless DetectCrashes set bIsVeryImportantInfoDetected. The dcinfo file is
        /// renamed to DC_VeryImportant_&lt;time&gt;_&lt;random&gt;.dcinfo, with the time in
        /// yyyy_MM_dd__HH:mm form, and then uploaded. The new name carries no directory, so it
        /// resolves against the current working directory.
        /// </summary>
        public void SendVeryImportantInfoToFTP()
        {
            string fullPathVeryImportanInfoFTP = "";
            try
            {
                if (bIsVeryImportantInfoDetected)
                {
                    if (File.Exists(_veryImportantInfoFullPath))
                    {
                        var random = new Random();
                        fullPathVeryImportanInfoFTP = _veryImportantInfoName.Split('.').First() + "_" +
                                                      DateTime.Now.ToString(
                                                          "yyyy_MM_dd__HH:mm") + "_" + random.Next() +
                                                      _veryImportantInfoExtension;
                        // ':' cannot appear in Windows file names, so the time's colon becomes
                        // '_'.
                        fullPathVeryImportanInfoFTP = fullPathVeryImportanInfoFTP.Replace(":", "_");

                        if (File.Exists(fullPathVeryImportanInfoFTP))
                        {
                            File.Delete(fullPathVeryImportanInfoFTP);
                        }

                        File.Move(_veryImportantInfoFullPath, fullPathVeryImportanInfoFTP);

                        FTP.SendToFTP(fullPathVeryImportanInfoFTP);
                    }
                    else
                    {
                        Logger.LogError(
                            "Something is not right... Is very important info detected flag is TRUE but file doesn't exist.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("SendVeryImportantInfoToFTP error: " + e);
            }
            finally
            {
                // Both copies are deleted after the attempt, so the info is uploaded at most once
                // even when the upload fails.
                try
                {
                    File.Delete(fullPathVeryImportanInfoFTP);
                    File.Delete(_veryImportantInfoFullPath);
                }
                catch
                {
                    Logger.LogError("Error on deleting dcinfo files.");
                }
            }
        }

        /// <summary>
        /// Deletes every subfolder whose path does not contain OldCrashes, Sent included, then
        /// every .dmp file left anywhere below the crash folder, including inside OldCrashes.
        /// </summary>
        public void DeleteOldCrashDumps()
        {
            Logger.Log("Removing crash directories - no longer necessary after checking if crashes exists");

            try
            {
                var directories = Directory.GetDirectories(_fullCrashPath);

                foreach (var directory in directories)
                {
                    Logger.Log("Subdir: " + directory);
                    if (!directory.Contains(_oldCrashDirName)) Directory.Delete(directory, true);
                }
                
                var dumpFiles = Directory.GetFiles(_fullCrashPath, "*.dmp", SearchOption.AllDirectories);
                foreach (var dmpfile in dumpFiles)
                {
                    File.Delete(dmpfile);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't remove log directory: " + e);
            }
        }

        /// <summary>
        /// Accepts only OldCrashes or Sent as target; any other name is logged and ignored.
        /// Subfolders whose path contains the target name or Sent stay in place. The others move
        /// into the target folder, and a name clash appends _&lt;random&gt; to the folder name.
        /// </summary>
        public void MoveOldCrashDumps(string targetDirName)
        {
            if (targetDirName == _oldCrashDirName || targetDirName == _sentCrashDirName)
            {
                var targetPath = Path.Combine(_fullCrashPath, targetDirName);
                Path.Combine(_fullCrashPath, targetPath);

                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }

                Logger.Log("Moving crashes to Old Directory: " + targetDirName);

                try
                {
                    var directories = Directory.GetDirectories(_fullCrashPath);

                    foreach (var directory in directories)
                    {
                        if (!directory.Contains(targetDirName) && !directory.Contains(_sentCrashDirName))
                        {
                            string oldDirName = directory.Split(Path.DirectorySeparatorChar).Last();
                            string newDirName = Path.Combine(targetPath, oldDirName);

                            if (!Directory.Exists(newDirName))
                            {
                                Logger.Log("Moving dir: " + directory + " to " + newDirName);
                                Directory.Move(directory, newDirName);
                            }
                            else
                            {
                                Logger.Log("Directory: " + newDirName + " already exists");
                                var random = new Random();
                                string tmpDirName = oldDirName + "_" + random.Next();
                                string moveTmpDirName = Path.Combine(targetPath, tmpDirName);
                                Directory.Move(directory, moveTmpDirName);
                            }
                        }
                    }
                    
                    // Loose dumps are taken only from the top level and only when named UE4*.dmp.
                    // On a clash UE4Crash.dmp becomes UE4Crash.dmp_<random>.dmp, because the kept
                    // name still carries its extension.
                    var dumpFiles = Directory.GetFiles(_fullCrashPath, "UE4*.dmp", SearchOption.TopDirectoryOnly);
                    
                    foreach (var dumpFile in dumpFiles)
                    {
                        string oldDumpName = dumpFile.Split(Path.DirectorySeparatorChar).Last();
                        string newDumpName = Path.Combine(targetPath, oldDumpName);

                        if (!File.Exists(newDumpName))
                        {
                            Logger.Log("Moving file: " + dumpFile + " to " + newDumpName);
                            File.Move(dumpFile, newDumpName);
                        }
                        else
                        {
                            Logger.Log("File: " + newDumpName + " already exists");
                            var random = new Random();
                            string tmpFileName = oldDumpName + "_" + random.Next() + Path.GetExtension(dumpFile);
                            string moveTmpFileName = Path.Combine(targetPath, tmpFileName);
                            File.Move(dumpFile, moveTmpFileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Couldn't remove log directory: " + e);
                }
            }
            else
            {
                Logger.Log("This directory is uncompatible with current alghoritm. Dir: " + targetDirName);
            }
        }
    }
}
