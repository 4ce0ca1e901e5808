using System;
using System.Globalization;
using System.IO;

namespace ASCOM.IXLATEC
{
    /// <summary>
    /// The driver's trace: one line a step in a text file named after the driver ID in the temp folder.
    /// </summary>
    internal static class Log
    {
        #region Trace

        private static readonly object fileLock = new object();

        internal static bool Enabled;

        /// <summary>
        /// Appends the time, the identifier and the message while Enabled; the status timer's thread calls it too.
        /// </summary>
        internal static void LogMessage(string identifier, string message)
        {
            if (!Enabled)
                return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + identifier + " " + message + Environment.NewLine;
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), FilterWheel.driverID + ".log"), line);
            }
        }

        #endregion
    }
}
