/*
 * Applies one of three graphics presets to game INI files found in a Saved folder beside the
 * application's base directory. SetConfig is the entry point. Unless Game.ini already exists and
 * the overwrite flag is off, ReadConfig parses the current key=value pairs of three named sections
 * into fresh dictionaries. ChangeConfig then overwrites those entries with the chosen preset's
 * values, and WriteConfig rewrites the matching lines in place. Only files and lines that already
 * exist are changed, so no file is created and no key is appended. DeleteConfigFiles separately
 * removes Engine.ini, clearing a read-only attribute first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace MelreNix
{
    class MelreNixChanger
    {
        /// <summary>
        /// The numeric values start at 1. ULTRA has no preset table, so choosing it leaves every
        /// value as it was read from the files.
        /// </summary>
        public enum Details
        {
            LOW = 1,
            MEDIUM,
            HIGH,
            ULTRA
        }

        /// <summary>
        /// These paths are relative to the application base directory, against which every read,
        /// write and existence check resolves them.
        /// </summary>
        const string gameIniPath = "..\\Saved\\Config\\WindowsNoEditor\\Game.ini";
        const string gameUserIniPath = "..\\Saved\\Config\\WindowsNoEditor\\GameUserSettings.ini";
        const string engineIniPath = "..\\Saved\\Config\\WindowsNoEditor\\Engine.ini";
        /// <summary>
        /// Section headers are compared against whole lines exactly. A header with extra spaces or
        /// different letter case is not recognized.
        /// </summary>
        const string configLineGameUser = "[/Script/Anc.AncGameUserSettings]";
        const string configLineScalability = "[ScalabilityGroups]";
        const string configLineGameInstance = "[/Game/Blueprints/Game/BP_AncestorsGameInstance.BP_AncestorsGameInstance_C]";

        #region Low Details Dictionary
        /// <summary>
        /// Each preset has three tables: keys under configLineGameUser, keys under
        /// [ScalabilityGroups] (both in GameUserSettings.ini), and Game.ini keys under
        /// configLineGameInstance.
        /// </summary>
        Dictionary<string, string> _lowDetailsSettingsDict = new Dictionary<string, string>
        {
            { "AmbientOcclusion", "0" },
            { "IndirectLighting", "0" },
        };
        Dictionary<string, string> _lowDetailsScalabilityDict = new Dictionary<string, string>
        {
            { "sg.AntiAliasingQuality", "0" },
            { "sg.EffectsQuality", "0" },
            { "sg.ShadowQuality", "0" },
        };
        Dictionary<string, string> _lowDetailsGameIniDict = new Dictionary<string, string>
        {
            { "DecalsLifetimeMod", "0.500000" },
            { "DecalsLifetime", "0" },
        };
        #endregion
        #region Medium Details Dictionary
        Dictionary<string, string> _mediumDetailsSettingsDict = new Dictionary<string, string>
        {
            { "IndirectLighting", "0" },
            { "AmbientOcclusion", "0" },
        };
        Dictionary<string, string> _mediumDetailsScalabilityDict = new Dictionary<string, string>
        {
            { "sg.AntiAliasingQuality", "1" },
            { "sg.EffectsQuality", "1" },
            { "sg.ShadowQuality", "2" },
        };
        Dictionary<string, string> _mediumDetailsGameIniDict = new Dictionary<string, string>
        {
            { "DecalsLifetimeMod", "1.000000" },
            { "DecalsLifetime", "1" },
        };
        #endregion
        #region High Details Dictionary
        Dictionary<string, string> _highDetailsSettingsDict = new Dictionary<string, string>
        {
            { "IndirectLighting", "1" },
            { "AmbientOcclusion", "1" },
        };
        Dictionary<string, string> _highDetrailsScalabilityDict = new Dictionary<string, string>
        {
            { "sg.AntiAliasingQuality", "2" },
            { "sg.EffectsQuality", "2" },
            { "sg.ShadowQuality", "3" },
        };
        Dictionary<string, string> _highDetailsGameIniDict = new Dictionary<string, string>
        {
            { "DecalsLifetimeMod", "2.000000" },
            { "DecalsLifetime", "2" },
        };
        #endregion

        public void SetConfig(Details details)
        {
            // Only Game.ini's existence is checked. A missing Game.ini lets the preset apply even
            // without the overwrite flag.
            if (CheckIfConfigExists() && !App.overwriteConfig)
            {
                Logger.Log("Skipping setting config (no overwrite flag).");
                return;
            }

            Logger.Log("Setting config to: " + details.ToString());

            // These dictionaries are created anew on each call. ChangeConfig copies preset values
            // into them and WriteConfig removes keys from them as it goes, so the class-level
            // preset tables are never altered and stay reusable.
            Dictionary<string, string> tempSettingsDict = new Dictionary<string, string>();
            Dictionary<string, string> tempScalabilityDict = new Dictionary<string, string>();
            Dictionary<string, string> tempGameIniDict = new Dictionary<string, string>();

            // Reading first lets the preset override what the files hold, while other read values
            // pass through unchanged. Preset keys that are absent from a file are not written,
            // because WriteConfig only replaces existing lines.
            ReadConfig(tempSettingsDict, tempScalabilityDict, tempGameIniDict);
            ChangeConfig(tempSettingsDict, tempScalabilityDict, tempGameIniDict, details);
            WriteConfig(tempSettingsDict, tempScalabilityDict, tempGameIniDict);
        }

        private bool CheckIfConfigExists()
        {
            if (File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameIniPath)))
            {
                Logger.Log("Config file already exists.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overlays the preset through the indexer, which replaces a read value or adds the key.
        /// For MEDIUM, an sg.ShadowQuality value read as "3" becomes "2". ULTRA and any unlisted
        /// value leave the dictionaries unchanged.
        /// </summary>
        private void ChangeConfig(Dictionary<string,string> tempSettingsDict, Dictionary<string, string> tempScalabilityDict, Dictionary<string, string> tempGameIniDict, Details details)
        {
            switch (details)
            {
                case Details.LOW:
                    #region Low Details settings
                    foreach (var pair in _lowDetailsSettingsDict)
                    {
                        tempSettingsDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _lowDetailsScalabilityDict)
                    {
                        tempScalabilityDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _lowDetailsGameIniDict)
                    {
                        tempGameIniDict[pair.Key] = pair.Value;
                    }
                    break;
                    #endregion
                case Details.MEDIUM:
                    #region Medium Details Settings
                    foreach (var pair in _mediumDetailsSettingsDict)
                    {
                        tempSettingsDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _mediumDetailsScalabilityDict)
                    {
                        tempScalabilityDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _mediumDetailsGameIniDict)
                    {
                        tempGameIniDict[pair.Key] = pair.Value;
                    }
                    #endregion
                    break;
                case Details.HIGH:
                    #region High Details Settings
                    foreach (var pair in _highDetailsSettingsDict)
                    {
                        tempSettingsDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _highDetrailsScalabilityDict)
                    {
                        tempScalabilityDict[pair.Key] = pair.Value;
                    }
                    foreach (var pair in _highDetailsGameIniDict)
                    {
                        tempGameIniDict[pair.Key] = pair.Value;
                    }
                    break;
                    #endregion
                case Details.ULTRA:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each section is read from its header up to the first empty line or the end of the file.
        /// Lines without '=' are skipped, and later duplicates overwrite earlier ones. All the text
        /// after the first '=' is kept as the value.
        /// </summary>
        private void ReadConfig(Dictionary<string,string> tempSettingsDict, Dictionary<string,string> tempScalabilityDict, Dictionary<string,string> tempGameIniDict)
        {
            //First - readig Config

            string[] gameUserSettingsLine = ReadFile(gameUserIniPath);
            // Either array is null when its file is missing or unreadable. The loop for that file
            // is then skipped and its dictionary stays empty.
            string[] gameIniLine = ReadFile(gameIniPath);

            //Extracting dictionary from config line
            if (gameUserSettingsLine != null)
                for (int line = 0; line < gameUserSettingsLine.Length; line++)
                {
                    if (gameUserSettingsLine[line] == configLineGameUser)
                    {
                        for (int i = line + 1; i < gameUserSettingsLine.Length; i++)
                        {
                            //if there is new line then break reading. [ScalabilityGroups] starts after new line
                            if (String.Empty == gameUserSettingsLine[i])
                                break;

                            string[] pair = gameUserSettingsLine[i].Split(new[] { '=' }, 2);

                            if (pair != null && pair.Length > 1)
                                tempSettingsDict[pair[0]] = pair[1];

                            Logger.Log("INI SETTINGS LINE " + i  + " -> " + gameUserSettingsLine[i]);
                        }
                    }

                    // This is checked independently of the settings header, so both
                    // GameUserSettings.ini sections are collected in one pass over the file.
                    if (gameUserSettingsLine[line] == configLineScalability)
                    {
                        for (int i = line + 1; i < gameUserSettingsLine.Length; i++)
                        {
                            //Cofnigs are at the end of the file so break
                            if (String.IsNullOrEmpty(gameUserSettingsLine[i]))
                                break;

                            string[] pair = gameUserSettingsLine[i].Split(new[] { '=' }, 2);

                            if (pair != null && pair.Length > 1)
                                tempScalabilityDict[pair[0]] = pair[1];
                            Logger.Log("INI SCALABILITY LINE " + i + " -> " + gameUserSettingsLine[i]);
                        }
                    }
                }
            // Game.ini contributes only the configLineGameInstance section, which fills
            // tempGameIniDict.
            if (gameIniLine != null)
                for (int line = 0; line < gameIniLine.Length; line++)
                {
                    if (gameIniLine[line] == configLineGameInstance)
                    {
                        for (int i = line + 1; i < gameIniLine.Length; i++)
                        {
                            //Cofnigs are at the end of the file so break
                            if (String.IsNullOrEmpty(gameIniLine[i]))
                                break;

                            string[] pair = gameIniLine[i].Split(new[] { '=' }, 2);

                            if (pair != null && pair.Length > 1)
                                tempGameIniDict[pair[0]] = pair[1];
                            Logger.Log("GAME INI LINE " + i + " -> " + gameIniLine[i]);
                        }
                    }
                }
        }

        /// <summary>
        /// Resolves the path against the base directory and returns every line. It returns null
        /// when the file is missing or throws on reading. The empty initial array is replaced
        /// whenever the read succeeds.
        /// </summary>
        private string[] ReadFile(string path)
        {
            var CurrentDir = AppDomain.CurrentDomain.BaseDirectory;
            path = System.IO.Path.Combine(CurrentDir, path);
            string[] configLines = new string[0];

            if (File.Exists(path))
            {
                Logger.Log("Trying to read file: " + path);
                
                try
                {
                    configLines = File.ReadAllLines(path);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Cannot read file: " + path);
                    Logger.LogError(ex.ToString());
                    return null;
                }
            } 
            else
            {
                Logger.LogWarning("Path: " + path + " not found. Creating new config file.");
                return null;
            }

            return configLines;
        }

        /// <summary>
        /// Rewrites GameUserSettings.ini and Game.ini line by line. A line inside a tracked section
        /// whose key is in the matching dictionary gets the dictionary's value, and other lines are
        /// written back with their text. A file that does not exist is skipped.
        /// </summary>
        private void WriteConfig(Dictionary<string,string> settingsDict, Dictionary<string, string> scalabilityDict, Dictionary<string, string> gameIniDict)
        {
            if (File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameUserIniPath)))
            {
                #region
                // The StreamReader only supplies the open stream. Its raw bytes are copied and
                // decoded directly below rather than read through the reader.
                using (System.IO.StreamReader file = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameUserIniPath), System.Text.Encoding.UTF8))
                {
                    string[] configLines;
                    string content;
                    bool isSetttingsSection = false;
                    bool isScalabailitySection = false;

                    using (var memstream = new MemoryStream())
                    {
                        file.BaseStream.CopyTo(memstream);
                        var bytes = memstream.ToArray();
                        // The byte order mark from an earlier write is dropped, so a header on
                        // the first line still matches.
                        content = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                        // Lines are split only at CRLF pairs, so matching headers and blank lines
                        // relies on the file using CRLF endings.
                        configLines = content.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    }

                    // Works as a small state machine: a header turns its flag on and is itself
                    // skipped, and an empty line turns both flags off. Lines before any header or
                    // in other sections are left alone.
                    for (int i = 0; i < configLines.Length; i++)
                    {
                        
                        if (configLines[i] == configLineGameUser)
                        {
                            isSetttingsSection = true;
                            continue;
                        }
                        if(configLines[i] == configLineScalability)
                        {
                            isScalabailitySection = true;
                            continue;
                        }
                        if (configLines[i] == String.Empty)
                        {
                            isSetttingsSection = false;
                            isScalabailitySection = false;
                            continue;
                        }

                        if (isSetttingsSection)
                        {
                            // The key alone is needed, so an unlimited split is enough. A line
                            // without '=' yields the whole line as pair[0], which matches only if
                            // that entire line equals a dictionary key.
                            string[] pair = configLines[i].Split('=');
                            if (pair != null && pair.Length > 0)
                            {
                                if (settingsDict.ContainsKey(pair[0]))
                                {
                                    configLines[i] = pair[0] + "=" + settingsDict[pair[0]];
                                    // The key is removed once used. If sg.ShadowQuality appears
                                    // twice in the section, the first line gets the new value and
                                    // the second keeps its text and is logged.
                                    settingsDict.Remove(pair[0]);
                                }
                                else
                                {
                                    Logger.LogWarning("Can't find settings key in config dictionary: " + pair[0]);
                                }
                            }
                        }
                        if (isScalabailitySection)
                        {
                            string[] pair = configLines[i].Split('=');
                            if (pair != null && pair.Length > 0)
                            {
                                if (scalabilityDict.ContainsKey(pair[0]))
                                {
                                    configLines[i] = pair[0] + "=" + scalabilityDict[pair[0]];
                                    scalabilityDict.Remove(pair[0]);
                                }
                                else
                                {
                                    Logger.LogWarning("Can't find scalability key in config dictionary: " + pair[0]);
                                }
                            }
                        }
                    }
                    // The reader opened the file sharing it only for reading. Closing it releases
                    // the file before the same path is opened for writing, which would otherwise
                    // fail.
                    file.Close();
                    Logger.Log("Writing changed config: " + gameUserIniPath);
                    // WriteAllLines with Encoding.UTF8 writes a byte order mark and puts a line
                    // break after every element, including the last.
                    System.IO.File.WriteAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameUserIniPath), configLines, System.Text.Encoding.UTF8);
                }
                #endregion
            }
            if (File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameIniPath)))
            {
                #region
                // Same read, split and rewrite pattern as above, tracking only the
                // configLineGameInstance section of Game.ini.
                using (System.IO.StreamReader file = new System.IO.StreamReader(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameIniPath), System.Text.Encoding.UTF8))
                {
                    string[] configLines;
                    string content;
                    bool isGameInstanceolSection = false;
                    using (var memstream = new MemoryStream())
                    {
                        file.BaseStream.CopyTo(memstream);
                        var bytes = memstream.ToArray();
                        content = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                        configLines = content.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    }
                    for (int i = 0; i < configLines.Length; i++)
                    {

                        if (configLines[i] == configLineGameInstance)
                        {
                            isGameInstanceolSection = true;
                            continue;
                        }
                        if (configLines[i] == String.Empty)
                        {
                            isGameInstanceolSection = false;
                            continue;
                        }

                        if (isGameInstanceolSection)
                        {
                            // The split is limited to two parts so that a value containing '='
                            // stays whole in pair[1].
                            string[] pair = configLines[i].Split(new[] { '=' }, 2);
                            if (pair != null && pair.Length > 0)
                            {
                                if (gameIniDict.ContainsKey(pair[0]))
                                {
                                    configLines[i] = pair[0] + "=" + gameIniDict[pair[0]];
                                    gameIniDict.Remove(pair[0]);
                                }
                                else
                                {
                                    // Keys not in the table are rebuilt from the key and all the
                                    // text after the first '='.
                                    if (pair.Length > 1)
                                        configLines[i] = pair[0] + "=" + pair[1];
                                    Logger.LogWarning("Can't find key in config dictionary: " + pair[0]);
                                }
                            }
                        }
                    }

                    file.Close();
                    Logger.Log("Writing changed config: " + gameIniPath);
                    System.IO.File.WriteAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gameIniPath), configLines, System.Text.Encoding.UTF8);
                }
                #endregion
            }
        }

        /// <summary>
        /// Creates every missing directory on the path, then writes the lines as UTF-8. Any
        /// exception is logged and not rethrown.
        /// </summary>
        private void WriteFile(string path, string[] configLines, System.Text.Encoding encoding)
        {
            Logger.Log("Writing changed config: " + path);

            try
            {
                System.IO.FileInfo file = new System.IO.FileInfo(path);
                file.Directory.Create();
                System.IO.File.WriteAllLines(path, configLines, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogError("Can't write config file. Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes only Engine.ini and returns quietly when it is absent. Failures are logged and
        /// swallowed, so callers cannot tell whether the file was removed.
        /// </summary>
        public void DeleteConfigFiles()
        {
            Logger.Log("Removing config files.");

            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, engineIniPath);
            if (!File.Exists(path))
            {
                Logger.Log("File: " + path + " doesn't exist - no need to delete anything.");
                return;    // If file not found, handle here
            }

            try
            {
                Logger.Log("Path: " + path);

                FileAttributes attributes = File.GetAttributes(path);


                // File.Delete refuses read-only files, so the attribute is cleared first while
                // every other attribute bit is kept.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    Logger.Log("Can't remove file because it's read only - trying to remove this attribute");
                    // Strip the ReadOnly attribute from the FileAttributes object
                    FileAttributes newAttributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(path, newAttributes);
                    Logger.Log("The " + path + " file is no longer Read Only.");
                }

                File.Delete(path);
            }
            catch (AccessViolationException ex)
            {
                Logger.LogError("Couldn't remove config files. You don't have access to delete this file. " + ex.ToString());
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogError("Couldn't remove config files. You don't have access to delete this file. (UnauthorizedAccessException) " + ex.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError("Couldn't remove config files. " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes each pair as "key=value" into consecutive slots from idx onward, in the
        /// dictionary's enumeration order. The array needs room for dict.Count slots starting at
        /// idx, or the indexing throws. idx is a local copy, so the caller's index does not
        /// advance.
        /// </summary>
        private void AddDictionaryToString(Dictionary<string,string> dict, string[] stringLines, int idx)
        {
            foreach(var kvPair in dict)
            {
                stringLines[idx] = kvPair.Key + "=" + kvPair.Value;
                idx++;
            }
        }
    }
}
