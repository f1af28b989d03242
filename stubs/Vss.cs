// Stand-ins for VssLibrary.Session and RemoteExchClient.VssClient, which wrap the Windows volume
// snapshot service that this machine lacks: each listed file is copied from the live file, read
// past any share lock as a snapshot would, on a background thread, into the destination folder as
// <its position from 1><its file name>.
using System;
using System.IO;
using System.Threading;

namespace VssLibrary
{
    public class Session
    {
        private volatile bool running;
        private volatile bool canceled;
        private string sessionError = "";

        public bool isBackupRunning { get { return running; } }
        public bool BackupSuccess { get; private set; }

        public string GetSessionError()
        {
            return sessionError;
        }

        public void CancelBackup()
        {
            canceled = true;
        }

        public void PerformVSSVolumeBackup(string queueFolder, string backupType, string destFolder, string[] files, string extra)
        {
            running = true;
            BackupSuccess = false;
            Thread copier = new Thread(() =>
            {
                bool success = true;
                for (int i = 0; i < files.Length && !canceled; i++)
                {
                    try
                    {
                        if (files[i] != null)
                        {
                            using (Stream source = new Mono.Unix.UnixFileInfo(files[i]).OpenRead())
                            using (Stream copy = File.Create(destFolder + (i + 1) + Path.GetFileName(files[i])))
                            {
                                source.CopyTo(copy);
                            }
                        }
                    }
                    catch (Exception excp)
                    {
                        success = false;
                        sessionError += files[i] + ": " + excp.Message + " ";
                    }
                }
                BackupSuccess = success && !canceled;
                running = false;
            });
            copier.IsBackground = true;
            copier.Start();
        }
    }
}

namespace RemoteExchClient
{
    public class VssClient : VssLibrary.Session { }
}
