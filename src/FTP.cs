/*
 * Uploads crash files to a fixed FTP server through WebClient, and adds a directory-creation
 * request and SecureString helpers. Credentials come from GetPassword, whose text DecodeSecure
 * turns into a SecureString by mapping each character code c to 255 minus c. Upload failures are
 * logged rather than thrown, so callers carry on whatever the outcome.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Windows;

namespace MelreNix
{
    internal static class FTP
    {
        private const string _ftpUsername = "FTP_USERNAME";
        private const string _ftpHost = "crashreports.example";

        public static void SendToFTP(string filePath = null)
        {
            Logger.Log("Trying to send file: " + filePath + " to FTP");

            Upload(_ftpHost, _ftpUsername, filePath);
        }

        /// <summary>
        /// The remote name is the local file name, except that any path containing MelreNix.log is
        /// stored as MelreNix_&lt;random&gt;.log, so repeated log uploads get distinct names. A
        /// null filename throws inside the try and is only logged.
        /// </summary>
        public static void Upload(string ftpServer, string userName, string filename)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(userName, DecodeSecure(GetPassword()));
                    var fileName = filename.Contains("MelreNix.log") ? "MelreNix_" + new Random().Next() + ".log" : Path.GetFileName(filename);
                    client.UploadFile(string.Format("ftp://{0}/{1}", ftpServer, new FileInfo(fileName).Name),
                        "STOR", filename);
                    // Logged whenever UploadFile returns without throwing; no server reply is
                    // checked.
                    Logger.Log("Uploading to FTP probably success");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.LogError("Sending to FTP failed: " + e);
            }
        }

        /// <summary>
        /// Sends an MKD request for the given path and shows the status code and response text in a
        /// message box; unlike Upload, exceptions reach the caller.
        /// </summary>
        public static void CreateDirectory(string directory)
        {
            var request = WebRequest.Create("ftp://crashreports.example/" + directory);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            request.Credentials = new NetworkCredential(_ftpUsername, DecodeSecure(GetPassword()));
            using (var response = (FtpWebResponse) request.GetResponse())
            {
                var streamReader = new StreamReader(response.GetResponseStream());
                var message = streamReader.ReadToEnd();
                MessageBox.Show(response.StatusCode + " : " + message);
                streamReader.Close();
            }
        }

        /// <summary>
        /// Maps each character c to (char)(255 - c), so 'A' (65) becomes character 190; applying it
        /// twice restores any character up to 255.
        /// </summary>
        public static SecureString DecodeSecure(string s)
        {
            var result = new SecureString();
            var len = s.Length;
            for (var i = 0; i < len; i++)
            {
                var code = s[i];
                var swappedCode = (char) (255 - code);
                result.AppendChar(swappedCode);
            }

            return result;
        }

        /// <summary>
        /// Copies the SecureString into a managed string through an unmanaged Unicode buffer, which
        /// finally zeroes and frees even if the copy throws.
        /// </summary>
        public static string convertToUNSecureString(SecureString secstrPassword)
        {
            var unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secstrPassword);
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        public static string GetPassword()
        {
            return "";
        }
    }
}
