/*
 * Runs FTP.Upload against a Python FTP server. FtpServerFixture makes a temporary root with a
 * server folder for received uploads and a local folder for files to send. It picks a free
 * loopback port, starts the script and waits until the server accepts connections. xUnit gives one
 * fixture to every FTPTests test through IClassFixture, so both tests share one server and one
 * upload folder. Dispose stops the process and deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MelreNix.Tests
{
    /// <summary>
    /// Starts the FTP stand-in from stubs/ on a free loopback port, storing uploads in a new folder
    /// beside the folder of the files to send.
    /// </summary>
    public sealed class FtpServerFixture : IDisposable
    {
        public readonly string host;
        private readonly string _rootDirectory = Path.Combine(Path.GetTempPath(), "MelreNixFtp_" + Guid.NewGuid().ToString("N"));
        public readonly string uploadDirectory;
        public readonly string localDirectory;
        private readonly Process _server;

        public FtpServerFixture()
        {
            uploadDirectory = Path.Combine(_rootDirectory, "server");
            localDirectory = Path.Combine(_rootDirectory, "local");
            Directory.CreateDirectory(uploadDirectory);
            Directory.CreateDirectory(localDirectory);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // the server process can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host = "127.0.0.1:" + port;

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftp_server.py");
            // The paths are quoted so a temp path with spaces stays one argument. The script gets
            // the port and the folder to store uploads in.
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + port + " \"" + uploadDirectory + "\"") { UseShellExecute = false });

            // Polls up to 100 times, 100 ms apart, for about ten seconds. The first successful
            // connect shows the server is listening and returns from the constructor.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The FTP stand-in did not start on " + host);
        }

        public void Dispose()
        {
            // The process is killed and awaited before the recursive delete, which removes both
            // the server and local folders.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_rootDirectory, true);
        }
    }

    public class FTPTests : IClassFixture<FtpServerFixture>
    {
        private readonly FtpServerFixture _server;

        public FTPTests(FtpServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void Upload_StoresFileUnderItsName_AndLauncherLogUnderNumberedName()
        {
            string report = Path.Combine(_server.localDirectory, "63Days_info.7z");
            string log = Path.Combine(_server.localDirectory, "MelreNix.log");
            File.WriteAllText(report, "crash report");
            File.WriteAllText(log, "launcher log");

            FTP.Upload(_server.host, "FTP_USERNAME", report);
            FTP.Upload(_server.host, "FTP_USERNAME", log);

            Assert.Equal("crash report", File.ReadAllText(Path.Combine(_server.uploadDirectory, "63Days_info.7z")));
            // Assert.Single needs exactly one MelreNix_ file in the shared upload folder, and the
            // regex requires digits between that prefix and .log.
            string uploadedLog = Assert.Single(Directory.GetFiles(_server.uploadDirectory, "MelreNix_*"));
            Assert.Matches(new Regex(@"^MelreNix_\d+\.log$"), Path.GetFileName(uploadedLog));
            Assert.Equal("launcher log", File.ReadAllText(uploadedLog));
        }

        [Fact]
        public void Upload_OfMissingFile_IsLoggedAsFailureAndDoesNotThrow()
        {
            // Init empties the log file, so the assertion sees only what this upload wrote.
            Logger.Init(false);

            FTP.Upload(_server.host, "FTP_USERNAME", Path.Combine(_server.localDirectory, "missing.7z"));

            Assert.Contains("Sending to FTP failed", File.ReadAllText(Logger.GetLogPath()));
        }
    }
}
