/*
 * Checks MelreNixChanger on real config files in ..\Saved\Config\WindowsNoEditor under the test
 * base directory. One test deletes a read-only Engine.ini, then calls DeleteConfigFiles again with
 * the file gone, and passes only if that call does not throw. The other test calls the private
 * ReadConfig, ChangeConfig and WriteConfig by reflection and compares the key=value lines written
 * for HIGH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace MelreNix.Tests
{
    public class MelreNixChangerTests
    {
        [Fact]
        public void DeleteConfigFiles_RemovesReadOnlyEngineIni_AndIsNoErrorWithoutIt()
        {
            string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Saved", "Config", "WindowsNoEditor");
            string engineIni = Path.Combine(configDir, "Engine.ini");
            Directory.CreateDirectory(configDir);
            File.WriteAllText(engineIni, "[Core.System]\r\n");
            File.SetAttributes(engineIni, FileAttributes.ReadOnly);

            new MelreNixChanger().DeleteConfigFiles();
            Assert.False(File.Exists(engineIni));

            new MelreNixChanger().DeleteConfigFiles();
        }

        [Fact]
        public void SetConfig_FromAnotherFolder_OnFilesWithByteOrderMark_WritesLevel_AndKeepsValuesHoldingEquals()
        {
            string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Saved", "Config", "WindowsNoEditor");
            string gameUserIni = Path.Combine(configDir, "GameUserSettings.ini");
            string gameIni = Path.Combine(configDir, "Game.ini");
            Directory.CreateDirectory(configDir);
            // Encoding.UTF8 writes a byte order mark before each first section header.
            // LastResolution and Slot hold '=' inside their values, and the two Slot lines are
            // identical.
            File.WriteAllText(gameUserIni, "[/Script/Anc.AncGameUserSettings]\r\nAmbientOcclusion=0\r\nLastResolution=(X=1920,Y=1080)\r\n\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=0\r\n", Encoding.UTF8);
            File.WriteAllText(gameIni, "[/Game/Blueprints/Game/BP_AncestorsGameInstance.BP_AncestorsGameInstance_C]\r\nDecalsLifetime=0\r\nSlot=(Name=A,Index=1)\r\nSlot=(Name=A,Index=1)\r\n", Encoding.UTF8);
            string currentDirectory = Environment.CurrentDirectory;
            // The working directory is moved to the temp folder, so paths resolved from it would
            // miss these files. The finally block restores it even when an invoked method throws.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                // The steps of SetConfig after its overwrite check, which reads App and so needs WPF.
                var changer = new MelreNixChanger();
                // The same three dictionaries go to all three steps in order: ReadConfig fills
                // them, ChangeConfig edits them for HIGH, and WriteConfig writes them back.
                object[] dictionaries = { new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>() };
                Invoke(changer, "ReadConfig", dictionaries);
                Invoke(changer, "ChangeConfig", dictionaries[0], dictionaries[1], dictionaries[2], MelreNixChanger.Details.HIGH);
                Invoke(changer, "WriteConfig", dictionaries);
            }
            finally
            {
                Environment.CurrentDirectory = currentDirectory;
            }

            // Only lines holding '=' are compared, in order, so headers and blank lines don't
            // count. HIGH turns AmbientOcclusion 0 into 1, sg.ShadowQuality 0 into 3 and, below,
            // DecalsLifetime 0 into 2.
            Assert.Equal(new[] { "AmbientOcclusion=1", "LastResolution=(X=1920,Y=1080)", "sg.ShadowQuality=3" }, File.ReadAllLines(gameUserIni).Where(line => line.Contains("=")));
            Assert.Equal(new[] { "DecalsLifetime=2", "Slot=(Name=A,Index=1)", "Slot=(Name=A,Index=1)" }, File.ReadAllLines(gameIni).Where(line => line.Contains("=")));
        }

        private static void Invoke(MelreNixChanger changer, string method, params object[] args)
        {
            typeof(MelreNixChanger).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(changer, args);
        }
    }
}
