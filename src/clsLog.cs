/*
 * Appends timestamped lines to one of three log files, chosen per call, after filtering by a
 * global level. The static paths, level and version must be set before WriteLog is called; if a
 * path is null, the write fails and the failure is swallowed.
 */
using System;
using System.Text;
using System.IO;

namespace ScanLibrary
{
    public static class clsLog
    {

        public static string strBackupLog;
        public static string strSessionLog;
        public static int intLogLevel;
        public static string strVersion;


        public static void WriteLog(string strmessage, int nLevel, int LogType)
        {
            try
            {
                string logstringS;
                string logstringB;
                DateTime currenttime = System.DateTime.Now;

                // A message is written only when its level is at or below intLogLevel; with the
                // default level of 0, a level 1 message is dropped.
                if (intLogLevel >= nLevel)
                {
                    logstringS = currenttime.ToShortDateString() + " " + currenttime.ToLongTimeString() + " " + strVersion + " " + strmessage;
                    logstringB = currenttime.ToShortDateString() + " " + currenttime.ToLongTimeString() + " " + strmessage;
                    // 0 selects the session log and 2 a fixed debug file, both including the
                    // version text; any other value goes to the backup log without it.
                    if (LogType == 0)
                    {
                        StreamWriter sw = new StreamWriter(strSessionLog, true, System.Text.Encoding.UTF8);
                        sw.WriteLine(logstringS);
                        sw.Close();
                    }
                    else if (LogType == 2)
                    {
                        StreamWriter sw = new StreamWriter(@"C:\scandebug.log", true, System.Text.Encoding.UTF8);
                        sw.WriteLine(logstringS);
                        sw.Close();
                    }
                    else
                    {
                        StreamWriter sw = new StreamWriter(strBackupLog, true, System.Text.Encoding.UTF8);
                        sw.WriteLine(logstringB);
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
            }

        }
    }
}
