/*
 * Collects files into one package archive whose name is built from the static revision, platform
 * and info fields plus the time and a random number. Files or whole directories are added one by
 * one; each addition opens the archive, replaces any part at the same path and closes it again, so
 * the archive grows across calls. FinalizePacking hands out the archive path, and DeleteZipFiles
 * removes that file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;

namespace MelreNix
{
    class Packer
    {
        /// <summary>
        /// Static parts of the archive name; the constructor reads them once, so they must be set
        /// before a Packer is created or they stay UNKNOWN.
        /// </summary>
        public static string revision = "UNKNOWN";
        public static string additionalInfo = "UNKNOWN";
        public static string PackerDCPlatform = "UNKNOWN";

        /// <summary>
        /// Upper bound for CopyStream's buffer.
        /// </summary>
        const long BUFFER_SIZE = 4096;

        /// <summary>
        /// Target of GZipCompression, a fixed name relative to the current directory.
        /// </summary>
        const string _outputZipFile = "63Days_info.gz";
        string _tempZipFile = "63Days_info.7z";

        public Packer()
        {
            // Example: with the defaults and App.isExeWithLogs false, the name is 63Days_UNKNOWN_,
            // then the time as yyyy_MM_dd__HH_mm, a random non-negative number and
            // UNKNOWNUNKNOWN.7z. The colon from HH:mm is replaced because Windows file names can't
            // hold it, and the random part makes a clash within the same minute unlikely.
            string tempZipFile2 = DateTime.Now.ToString("yyyy_MM_dd__HH:mm") + "_" + new Random().Next().ToString() + "_" + revision + additionalInfo + ".7z";

            string mapPart;
            mapPart = App.isExeWithLogs ? "63DaysL_" : "63Days_";
            mapPart = mapPart + PackerDCPlatform + "_";
            _tempZipFile = mapPart + tempZipFile2.Replace(":", "_");

        }

        private static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // The buffer is the smaller of the file length and 4096; a zero-length file gives an
            // empty buffer, Read returns 0 and nothing is copied.
            byte[] buffer = new byte[inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE];
            int bytesRead = 0;
            long bytesWritten = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
                bytesWritten += bytesRead;
            }                       
        }

        public void AddFileToZip(string fileToAdd, string insideZipDestination)
        {
            if (File.Exists(fileToAdd))
            {
                // The package is opened and closed for each file, so each part is saved when this
                // using block ends; the archive is written as a System.IO.Packaging zip package.
                using (Package package = System.IO.Packaging.Package.Open(_tempZipFile, FileMode.OpenOrCreate))
                {
                    Uri uri = PackUriHelper.CreatePartUri(new Uri(insideZipDestination, UriKind.Relative));
                    // An existing part at the same URI is replaced, so adding the same destination
                    // twice keeps the newer file.
                    if (package.PartExists(uri))
                    {
                        package.DeletePart(uri);
                    }
                    // Each part gets an empty content type and maximum compression.
                    PackagePart part = package.CreatePart(uri, "", CompressionOption.Maximum);

                    using (FileStream fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read))
                    {
                        using (Stream dest = part.GetStream())
                        {
                            CopyStream(fileStream, dest);
                        }
                    }
                }
            }
            else
            {
                Logger.LogError("Trying to add file to zip: " + fileToAdd + " but it doesn't exists");
            }
        }
        public void AddDirectoryToZip(string directoryToAdd)
        {
            // Closes the logger while packing, so the log file itself can be read and added, and
            // resumes it afterwards, also when a file can't be added. Anything logged in between
            // is not written to the file.
            string[] files = Directory.GetFiles(directoryToAdd, "*", SearchOption.AllDirectories);
            Logger.Log("Adding " + files.Length + " files to zip. From directory: " + directoryToAdd);
            Logger.Log("Packing files - closing log file so the packer could zip it.");
            Logger.Close();
            int amountOfWmFiles = 0;
            try
            {
                for (int i = 0; i < files.Length; ++i)
                {
                    string filename = files[i];
                    // Any path containing Sent is skipped, including every file below a folder
                    // with that text in its name.
                    if (filename.Contains("Sent"))
                    {
                        continue;
                    }
                    // The destination is the path relative to directoryToAdd. Dumps outside
                    // OldCrashes get a WM_ prefix: Crashes\a.dmp becomes Crashes\WM_a.dmp.
                    string insideZipDir = filename.Substring(directoryToAdd.Length);
                    if (filename.Contains(".dmp") && !filename.Contains(@"OldCrashes"))
                    {

                        string orginalDumpFilename = Path.GetFileName(insideZipDir);
                        insideZipDir = insideZipDir.Replace(orginalDumpFilename, @"WM_" + orginalDumpFilename);

                        amountOfWmFiles++;
                    }

                    AddFileToZip(filename, insideZipDir);
                }
            }
            finally
            {
                Logger.Continue();
            }
        }

        /// <summary>
        /// Streams the package into a gzip file in 4 KB blocks; the explicit Close calls run before
        /// the using blocks dispose the same streams.
        /// </summary>
        private void GZipCompression()
        {
            using (FileStream sourceFile = File.OpenRead(_tempZipFile))
            {
                using (FileStream destinationFile = File.Create(_outputZipFile))
                {
                    using (GZipStream output = new GZipStream(destinationFile,
                        CompressionMode.Compress))
                    {
                        byte[] bytes = new byte[4096];
                        int n;
                        while ((n = sourceFile.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            output.Write(bytes, 0, n);
                        }
                        sourceFile.Close();
                        output.Close();
                        destinationFile.Close();
                    }
                }
            }
        }

        public void DeleteZipFiles()
        {
            Logger.Log("Removing zip files - no longer necessary after sending mail");
            try
            {
                // Only the package file is deleted; a failure, such as the file still being in
                // use, is logged and not rethrown.
                File.Delete(_tempZipFile);
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't remove zip files. " + e.ToString());
            }
        }
        public string FinalizePacking()
        {
            // Returns the package path as it is, with no further compression step.
            return _tempZipFile;
        }

    }
}
