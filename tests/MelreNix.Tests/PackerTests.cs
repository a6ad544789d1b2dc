/*
 * Packs a temporary crash folder with a Packer made without its constructor, with its private
 * _tempZipFile set to the folder path plus .7z. A first run over an exclusively locked dump must
 * throw IOException. The test then logs a line, packs again, and opens the finalized archive as a
 * System.IO.Packaging package to find the dump under a WM_ prefix.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace MelreNix.Tests
{
    public class PackerTests
    {
        [Fact]
        public void AddDirectoryToZip_PacksNewDumpsWithPrefix_AndLogsAgainAfterAFileCantBeRead()
        {
            Logger.Init(false);
            string crashDirectory = Path.Combine(Path.GetTempPath(), "MelreNixCrashes_" + Guid.NewGuid().ToString("N"));
            string dump = Path.Combine(crashDirectory, "UE4Minidump.dmp");
            Directory.CreateDirectory(crashDirectory);
            File.WriteAllText(dump, "dump");
            // The constructor reads App, which needs WPF, so the packer is made without it and
            // given its archive's path.
            var packer = (Packer)FormatterServices.GetUninitializedObject(typeof(Packer));
            typeof(Packer).GetField("_tempZipFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(packer, crashDirectory + ".7z");

            // FileShare.None makes every other open of the dump fail until this stream is
            // disposed.
            using (new FileStream(dump, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Throws<IOException>(() => packer.AddDirectoryToZip(crashDirectory));
            }
            // This line is logged after the failure and checked below, so logging must still work
            // once packing has thrown.
            Logger.Log("after the failed packing");
            packer.AddDirectoryToZip(crashDirectory);

            Assert.Contains("after the failed packing", File.ReadAllText(Logger.GetLogPath()));
            using (Package package = Package.Open(packer.FinalizePacking(), FileMode.Open))
            {
                Assert.True(package.PartExists(new Uri("/WM_UE4Minidump.dmp", UriKind.Relative)));
            }
            packer.DeleteZipFiles();
            Directory.Delete(crashDirectory, true);
        }
    }
}
