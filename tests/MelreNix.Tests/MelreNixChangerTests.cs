using System;
using System.IO;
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
    }
}
