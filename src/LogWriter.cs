using System;
using System.IO;

namespace Reports.Logs
{
    /// <summary>
    /// Appends time-stamped lines to a daily log file in the working directory.
    /// </summary>
    public static class LogWriter
    {
        public static void WriteLog(string message)
        {
            File.AppendAllText("Log_" + DateTime.Now.ToString("ddMMyyyy") + ".log", DateTime.Now.ToString("HH:mm:ss") + " " + message + "\r\n");
        }
        public static void WriteLog(Exception ex)
        {
            WriteLog(ex.ToString());
        }
        public static void Log(Exception ex)
        {
            WriteLog(ex);
        }
    }
}
