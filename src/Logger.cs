using System;
using System.IO;

namespace MelreNix
{
    /// <summary>
    /// Writes the launcher's log, MelreNix.log, into the game's Saved\Logs folder. Every line opens
    /// and closes the file, so another reader can take it at any time. Between Close and Continue
    /// nothing is written. Logging never throws.
    /// </summary>
    static class Logger
    {
        private const string _logFileName = "MelreNix.log";
        private const string _dcLogFileName = "WM.log";
        private const string _dxDiagLogFileName = "DxDiag.txt";

        public static string logDirectoryPath;
        public static string dcLogPath;
        public static string dxDiagLogPath;

        private static readonly object _lock = new object();
        private static string _logPath;
        private static bool _isClosed = true;

        /// <summary>
        /// The Saved folder is ..\Saved for Steam, as in MelreNixChanger, and ..\WM\Saved for GOG, as
        /// in CrashDetector.
        /// </summary>
        public static void Init(bool gogMode)
        {
            try
            {
                logDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, gogMode ? @"..\WM\Saved\Logs" : @"..\Saved\Logs");
                dcLogPath = Path.Combine(logDirectoryPath, _dcLogFileName);
                dxDiagLogPath = Path.Combine(logDirectoryPath, _dxDiagLogFileName);
                _logPath = Path.Combine(logDirectoryPath, _logFileName);

                Directory.CreateDirectory(logDirectoryPath);
                File.WriteAllText(_logPath, "");
                _isClosed = false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public static string GetLogPath()
        {
            return _logPath;
        }

        public static void Log(string message)
        {
            Write("INFO", message);
        }

        public static void LogWarning(string message)
        {
            Write("WARNING", message);
        }

        public static void LogError(string message)
        {
            Write("ERROR", message);
        }

        public static void Close()
        {
            _isClosed = true;
        }

        public static void Continue()
        {
            _isClosed = false;
        }

        private static void Write(string level, string message)
        {
            lock (_lock)
            {
                if (_isClosed)
                {
                    return;
                }

                try
                {
                    File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
    }
}
