/*
 * Queries WMI's Win32_VideoController class for every display adapter, builds one GraphicCard
 * record per adapter and assigns each a game detail preset. The constructor first loads
 * gpu_list.txt from the application directory into a dictionary keyed by device ID text, with a
 * preset derived from each line's benchmark score. Only then does it run detection, because each
 * detected card's preset is looked up in that dictionary. Results accumulate in the public
 * graphicCards list. Any exception from loading or detection is caught in the constructor, logged,
 * counted in a saved setting and periodically offered to the user for sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace MelreNix
{
    class GraphicCardDetector
    {
        /// <summary>
        /// Benchmark score thresholds for the list file: 5000 and above maps to HIGH, 4000 to 4999
        /// to MEDIUM, and anything lower to LOW.
        /// </summary>
        private const int _highSettingsScore = 5000;
        private const int _mediumSettingsScore = 4000;

        /// <summary>
        /// DetectGraphicCard fills this with one entry per WMI video controller. If an exception
        /// stops the constructor's work partway, the list keeps the cards added before the throw.
        /// </summary>
        public List<GraphicCard> graphicCards = new List<GraphicCard>();

        /// <summary>
        /// Holds one adapter's WMI values and its chosen preset. Fields keep their initial values
        /// for any property the WMI loop does not assign. List-file entries reuse this type and
        /// fill only PNPDeviceID, name and gameDetails.
        /// </summary>
        public class GraphicCard
        {
            public string name = "default name";
            public string videoController = "vid controller";
            public uint ram;
            public string deviceID = "default devideId";
            public string PNPDeviceID = "0x0000";
            public string FullPNPDeviceID = "default full pnp device id";
            public string vendorID = "0x0000";
            public string vendorName = "Default";
            public DateTime driverDate = new DateTime(2100,1,1);
            public string driverVersion = "default Driver Version";
            public MelreNixChanger.Details gameDetails = MelreNixChanger.Details.LOW;

            public override string ToString()
            {
                // Builds a multi-line description, which DetectGraphicCard writes to the log for
                // each card it detects.
                return Properties.Lockit.graph_card + ": " + name +
                    "\nVideoController: " + videoController +
                    "\nRAM: " + ram +
                    "\nDeviceID: " + deviceID +
                    "\nPNPDeviceID: " + PNPDeviceID +
                    "\nFullPNPDeviceID: " + FullPNPDeviceID +
                    "\nDriver Date: " + driverDate.ToString() +
                    "  Driver Version: " + driverVersion +
                    "\nVendor ID: " + vendorID + "  Name: " + vendorName +
                    "\nGame Details: " + gameDetails.ToString();
            }
        }

        /// <summary>
        /// Maps a PNPDeviceID string from gpu_list.txt to the card parsed from that line. Lookups
        /// are exact and case-sensitive, so a detected ID such as "0x1C82" only matches a list
        /// entry written the same way.
        /// </summary>
        Dictionary<string, GraphicCard> _deviceDict = new Dictionary<string, GraphicCard>();

        /// <summary>
        /// Maps upper-case hexadecimal vendor IDs to display names. An ID that is not listed leaves
        /// vendorName at its default.
        /// </summary>
        Dictionary<string,string> _vendorsNameDict = new Dictionary<string, string>
        {
            { "10DE", "NVIDIA"},
            { "1002", "AMD"},
            { "8086", "INTEL"},
        };

        public GraphicCardDetector()
        {
            try
            {
                // The list must be loaded before detection, because SetGameDetails reads
                // _deviceDict for each card. A read error from the list file is rethrown and
                // caught below, so detection is skipped entirely in that case.
                PrepareDeviceDictionary();
                DetectGraphicCard();
            }
            catch (Exception ex)
            {
                Logger.LogError("Graphic card detector failed. " + ex.ToString());
                uint counter = Properties.Settings.Default.GraphCardErrorCounter;
                Logger.Log("Graphic card error counter: " + counter);

                // The stored counter is tested before it is incremented, so the dialog appears
                // when the counter is 0, 5, 10 and so on. Failures in between are only logged.
                if (counter % 5 == 0)
                {
                    CrashDialog crash = new CrashDialog(false);
                    bool? ch = crash.ShowDialog();

                    Logger.Log("Crash dialog on graphic card detection fail shown (not real crash, just graphic card detection fails)");

                    // ShowDialog returns a nullable bool. Only an explicit true counts as a send,
                    // and both false and null take the else branch.
                    if (ch == true)
                    {
                        Logger.Log("User clicks SEND on crash dialog");

                        Logger.LogError("Graphic card detection failed");
                        Logger.LogError(ex.ToString() + "\n" + crash.additionalInfoTextBox.Text);
                        Logger.LogError("Mail to respond: " + crash.mailTextBox.Text);
                        // The logger is closed while the file at GetLogPath is uploaded, and it is
                        // resumed afterwards.
                        Logger.Close();

                        FTP.SendToFTP(Logger.GetLogPath());

                        Logger.Continue();
                    }
                    else
                    {
                        Logger.Log("User dont't want to send crash information");
                    }
                }

                // The counter is incremented and saved on every caught failure, whether or not the
                // dialog was shown.
                counter+=1;
                Properties.Settings.Default.GraphCardErrorCounter = counter;
                Properties.Settings.Default.Save();
            }
        }

        public void DetectGraphicCard()
        {
            Logger.Log("Detecting graphic card.");
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT Name, StatusInfo, VideoProcessor, VideoMode, AdapterRAM, VideoProcessor, DeviceID, PNPDeviceID, DriverDate, DriverVersion FROM Win32_VideoController");
            if (moSearcher == null)
            {
                Logger.Log("Graphic card searcher is null.");
            }
            ManagementObjectCollection moCollection = moSearcher.Get();
            // Each returned ManagementObject is one adapter, and its selected properties are
            // matched by name below.
            foreach (ManagementObject mo in moCollection)
            {
                GraphicCard graphicCard = new GraphicCard();
                foreach (PropertyData p in mo.Properties)
                {
                    if (p.Name == "Name")
                    {
                        graphicCard.name = ParseValue(p);
                    }
                    else if (p.Name == "VideoProcessor")
                    {
                        App.FakeCrash();
                        graphicCard.videoController = ParseValue(p);
                    }
                    else if (p.Name == "AdapterRAM")
                    {
                        // AdapterRAM is in bytes, and dividing twice by 1024 gives whole
                        // mebibytes. For example, 2147483648 becomes 2048.
                        if (p.Value != null)
                            graphicCard.ram = ((uint)p.Value) / 1024 / 1024;
                        else
                        {
                            Logger.Log("Property: " + p.Name + " value not found.");
                            graphicCard.ram = 0;
                        }
                    }
                    else if (p.Name == "DeviceID")
                    {
                        graphicCard.deviceID = ParseValue(p);
                    }
                    else if (p.Name == "PNPDeviceID")
                    {
                        graphicCard.FullPNPDeviceID =ParseValue(p);

                        // For "PCI\VEN_10DE&DEV_1C82&SUBSYS_..." the pieces are "PCI\VEN_10DE",
                        // "DEV_1C82" and so on. The first piece carries the vendor and the second
                        // the device.
                        string[] pnpSplit = graphicCard.FullPNPDeviceID.Split('&');
                        if(pnpSplit != null && pnpSplit.Length >= 1)
                        {
                            Logger.Log("Vendor ID substring: " + pnpSplit[0]);

                            // In "PCI\VEN_10DE", LastIndexOf returns 4, so startIdx is 8 and the
                            // vendor ID becomes "10DE".
                            int startIdx = pnpSplit[0].LastIndexOf("VEN_") + 4; //get hex value of vendor id
                            graphicCard.vendorID = pnpSplit[0].Substring(startIdx, pnpSplit[0].Length - startIdx);

                            if (_vendorsNameDict.ContainsKey(graphicCard.vendorID))
                            {
                                graphicCard.vendorName = _vendorsNameDict[graphicCard.vendorID];
                            }
                        }

                        if(pnpSplit != null && pnpSplit.Length >= 2)
                        {
                            Logger.Log("Device ID substring: " + pnpSplit[1]);
                            if (pnpSplit[1].Length >= 4)
                            {
                                // Drops the four-character "DEV_" prefix and prepends "0x", so
                                // "DEV_1C82" becomes "0x1C82". This is the form gpu_list.txt keys
                                // need in order to match. A piece of exactly four characters
                                // yields just "0x".
                                graphicCard.PNPDeviceID = "0x" + pnpSplit[1].Substring(4, pnpSplit[1].Length - 4);

                            }
                            else
                            {
                                Logger.LogWarning("Device id substring is to short.");
                            }
                        }
                    }
                    else if (p.Name == "DriverDate")
                    {
                        string driverDateString = ParseValue(p);
                        // WMI returns dates in DMTF form, starting with yyyymmdd. The first eight
                        // digits are rearranged into yyyy.MM.dd for an invariant-culture parse.
                        // The "null" text that ParseValue returns is too short, so it is skipped
                        // and the default date stays.
                        if (driverDateString.Length > 8)
                        {
                            try
                            {
                                string dateString = driverDateString.Substring(0, 4) + "."
                                    + driverDateString.Substring(4, 2) + "."
                                    + driverDateString.Substring(6, 2);

                                graphicCard.driverDate = DateTime.Parse(dateString, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Unable to convert driver date to DateTime. DriverDate: " + driverDateString + " Exception: " + ex.ToString());
                            }
                        }
                    }
                    else if (p.Name == "DriverVersion")
                    {
                        graphicCard.driverVersion = ParseValue(p);
                    }
                }
                // This runs after all properties because the lookup needs PNPDeviceID, and only
                // the PNPDeviceID branch sets it.
                SetGameDetails(graphicCard);

                graphicCards.Add(graphicCard);
                Logger.Log("Graphic card detected: " + graphicCard.ToString());
            }
        }

        /// <summary>
        /// Returns the value's text, or the literal string "null" when WMI gave no value. Callers
        /// therefore never get a null reference, but they do treat "null" as an ordinary value.
        /// </summary>
        private string ParseValue(PropertyData property)
        {
            if (property.Value != null)
            {
                if(property.Name != null)
                    Logger.Log("Parsing property: " + property.Name + " -> " + property.Value);

                return property.Value.ToString();
            }
            string prop = property.Name != null ? property.Name : "Name unknown.";
            Logger.Log("Property: " + prop + " value not found.");
            return "null";
        }

        private void PrepareDeviceDictionary()
        {
            _deviceDict.Clear();
            ReadDevicesList("gpu_list.txt");
        }

        /// <summary>
        /// Each line becomes one dictionary entry keyed by its first column. For duplicate IDs the
        /// first one wins and later ones are logged. A missing file is only logged, so detection
        /// still runs and every card gets LOW. A read failure is logged and rethrown to the
        /// constructor.
        /// </summary>
        private void ReadDevicesList(string fileName)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(path))
            {
                try
                {
                    string[] lines = System.IO.File.ReadAllLines(path);

                    for (int i = 0; i < lines.Length; i++)
                    {
                        GraphicCard card = GetGraphicCardFromString(lines[i]);
                        if (!_deviceDict.ContainsKey(card.PNPDeviceID))
                        {
                            _deviceDict.Add(card.PNPDeviceID, card);
                        }
                        else
                        {
                            Logger.LogWarning("Found duplicate device id in gpu list file: " + card.PNPDeviceID);
                        }
                    }
                    Logger.Log("GPU LIST file found. " + _deviceDict.Count + " entries in this file.");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error when reading file: " + ex.ToString());
                    throw;
                }
            }
            else
            {
                Logger.LogError("Can't find GPU LIST file: " + path);
            }
        }

        /// <summary>
        /// Assigns the given preset to every line and ignores any score column. Duplicate IDs are
        /// dropped without a warning, and the first occurrence is kept.
        /// </summary>
        [Obsolete]
        private void ReadDevicesList(string fileName, MelreNixChanger.Details details)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(path))
            {
                string[] lines = System.IO.File.ReadAllLines(path);

                for (int i = 0; i < lines.Length; i++)
                {
                    GraphicCard card = GetGraphicCardFromString(lines[i]);
                    card.gameDetails = details;
                    if (!_deviceDict.ContainsKey(card.PNPDeviceID))
                    {
                        _deviceDict.Add(card.PNPDeviceID, card);
                    }
                }
                return;
            }
            Logger.LogError("Can't find file: " + path);
        }

        /// <summary>
        /// Parses a comma-separated line in the form "ID, name, score", and missing columns leave
        /// the GraphicCard defaults. For example, "0x1C82, Card A, 4500" gives the ID "0x1C82", the
        /// name "Card A" and MEDIUM.
        /// </summary>
        private GraphicCard GetGraphicCardFromString(string s)
        {
            string[] strSplit = s.Split(',');
            GraphicCard c = new GraphicCard();

            if(strSplit.Length >= 1 && strSplit[0] != null)
            {
                c.PNPDeviceID = strSplit[0].Trim();
            }
            if (strSplit.Length >= 2 && strSplit[1] != null)
            {
                c.name = strSplit[1].Trim();
            }
            if(strSplit.Length >= 3 && strSplit[2] != null)
            {
                c.gameDetails = GetDetailsFromBenchmarkScore(strSplit[2].Trim());
            }

            return c;
        }

        /// <summary>
        /// A score of "4500" returns MEDIUM and "5000" returns HIGH. Nothing here returns ULTRA.
        /// </summary>
        private MelreNixChanger.Details GetDetailsFromBenchmarkScore(string scoreString)
        {
            // Text that doesn't parse leaves score at 0 and yields LOW.
            Int32.TryParse(scoreString, out Int32 score);
            if (score >= _highSettingsScore)
            {
                return MelreNixChanger.Details.HIGH;
            }
            else if(score >= _mediumSettingsScore)
            {
                return MelreNixChanger.Details.MEDIUM;
            }
            else
            {
                return MelreNixChanger.Details.LOW;
            }
        }

        /// <summary>
        /// A card with a null or empty PNPDeviceID keeps its current gameDetails. Any other card
        /// gets the list's preset, or LOW when its ID is not on the list.
        /// </summary>
        private void SetGameDetails(GraphicCard graphicCard)
        {
            MelreNixChanger.Details details = MelreNixChanger.Details.LOW;

            if(graphicCard != null && !String.IsNullOrEmpty(graphicCard.PNPDeviceID))
            {
                if (_deviceDict.ContainsKey(graphicCard.PNPDeviceID))
                {
                    details = _deviceDict[graphicCard.PNPDeviceID].gameDetails;
                    Logger.Log("Found GPU on the list, details set to: " + details + " GPU: " + graphicCard.name);
                }
                else
                {
                    Logger.Log("GPU (" + graphicCard.name + ") not found on the list, details set to LOW.");
                }

                graphicCard.gameDetails = details;
            }
            else
            {
                Logger.LogWarning("Graphic card or PNPDeviceID is null or empty");
            }
        }

        /// <summary>
        /// Reapplies the list lookup to every card already in graphicCards, using the current
        /// contents of _deviceDict.
        /// </summary>
        private void SetGameDetails()
        {
            for(int i=0; i<graphicCards.Count; i++)
            {
                SetGameDetails(graphicCards[i]);
            }
        }
    }
}
