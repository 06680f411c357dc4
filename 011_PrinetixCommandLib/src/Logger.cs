using System;
using System.Configuration;
using System.IO;

namespace Prinetix.CommandLib
{
    /// <summary>
    /// Appends time-stamped lines to a log file. Safe to call from several threads; the file stays readable by
    /// others while open. Until Open, and after Close, nothing is written.
    /// </summary>
    public class Logger
    {
        private readonly object _Lock = new object();
        private StreamWriter _Writer;

        public void Open(string path)
        {
            lock (_Lock)
            {
                Close();
                _Writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                _Writer.AutoFlush = true;
            }
        }

        public void Close()
        {
            lock (_Lock)
            {
                if (_Writer != null)
                    _Writer.Close();
                _Writer = null;
            }
        }

        private void Write(string text)
        {
            lock (_Lock)
            {
                if (_Writer != null)
                    _Writer.WriteLine(text);
            }
        }

        public void LogMessage(string message)
        {
            Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message);
        }

        public void LogException(string header, Exception ex)
        {
            LogMessage(header + Environment.NewLine + ex);
        }

        public void LogEmptyLine()
        {
            Write(string.Empty);
        }

        public void LogParamValuePair(string paramName, string paramValue)
        {
            LogMessage(paramName + " = " + paramValue);
        }

        /// <summary>
        /// Logs the application's appSettings, one key = value pair a line.
        /// </summary>
        public void LogAppConfigSettings()
        {
            LogMessage("Application settings:");
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                LogParamValuePair(key, ConfigurationManager.AppSettings[key]);
        }
    }
}
