using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using ScanLibrary;

namespace ScanExample
{
    /// <summary>
    /// Does the backup agent's part: writes the settings, creates the catalog, sets up a backup set,
    /// scans the given folders and files, and waits until each chosen file is prepared or failed.
    /// Usage: ScanExample WORKFOLDER [--type Full|Incremental|Differential|BitBackup] [--method 0|1|2]
    /// [--since UTC-DATE] FOLDER-OR-FILE...
    /// </summary>
    public class Program
    {
        public const string Password = "example-password";

        public static int Main(string[] args)
        {
            string work = Path.GetFullPath(args[0]);
            Setup(work);
            ScanEngine engine = NewEngine(work);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--type")
                {
                    for (int t = 1; t <= 4; t++)
                    {
                        if (engine.BackupTypeDescription(t).Equals(args[i + 1], StringComparison.OrdinalIgnoreCase)) engine.schType = t;
                    }
                    i++;
                }
                else if (args[i] == "--method") engine.FileSelection = int.Parse(args[++i]);
                else if (args[i] == "--since") engine.SetFastPickDate = DateTime.Parse(args[++i]);
                else if (Directory.Exists(args[i])) engine.AddToIncludeList(Path.GetFullPath(args[i]));
                else engine.AddToIncludeFilesList(Path.GetFullPath(args[i]));
            }
            Run run = new Run(engine);
            bool finished = run.Wait(TimeSpan.FromMinutes(2));
            Console.WriteLine("{0} chosen, {1} prepared, {2} failed", run.Chosen.Count, run.Prepared.Count, run.Failed.Count);
            if (!finished) Console.WriteLine("error: time limit reached before every chosen file was prepared");
            return finished ? 0 : 1;
        }

        /// <summary>
        /// The settings that the agent's installer writes, and the catalog database from backup.sql.
        /// </summary>
        public static void Setup(string work)
        {
            RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings");
            settings.SetValue("ClientDB", work);
            settings.SetValue("DBType", 0);
            foreach (string name in new[] { "DBName", "DBServer", "DBUser", "DBPass" }) settings.SetValue(name, "");
            settings.SetValue("EnableVSS", "True");
            settings.SetValue("TPC", 1);
            Directory.CreateDirectory(work);
            string mdb = Path.Combine(work, "backup.mdb");
            if (File.Exists(mdb)) return;
            using (SqliteConnection db = new SqliteConnection("Data Source=" + mdb))
            {
                db.Open();
                new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup.sql")), db).ExecuteNonQuery();
            }
        }

        /// <summary>A full backup of set 1, with its temp folders and logs under the work folder.</summary>
        public static ScanEngine NewEngine(string work)
        {
            ScanEngine engine = new ScanEngine();
            engine.TempPathLocation = Path.Combine(work, "temp");
            engine.BitBackupTemp = Path.Combine(work, "bitbackup");
            engine.VssTempPath = Path.Combine(work, "vss");
            engine.Extension = "001";
            engine.SetID = 1;
            engine.schType = 3;
            engine.FileSelection = 1;
            engine.QueueLimit = int.MaxValue;
            engine.NumOfPatches = 5;
            engine.StoreNameChars = 8;
            engine.LogLevel = 2;
            engine.SessionLog = Path.Combine(work, "session.log");
            engine.BackupLog = Path.Combine(work, "backup.log");
            engine.Version = "1.0";
            engine.UnsecureKey = Password;
            return engine;
        }
    }

    /// <summary>One scan: a handler on each event the engine raises, a line printed for each file.</summary>
    public class Run
    {
        public readonly List<string> Chosen = new List<string>(), Prepared = new List<string>(), Failed = new List<string>();
        private readonly ScanEngine engine;

        public Run(ScanEngine engine)
        {
            this.engine = engine;
            engine.FInfo += (name, source, modified, accessed, created, size) => Add(Chosen, source, "chosen   " + source + " (" + size + " bytes)");
            engine.encComplete += (name, store, size, cbytes, modified, updated) => Add(Prepared, store, "prepared " + name + " as " + store + " (" + size + " -> " + cbytes + " bytes)");
            engine.compressexception += (name, store, modified, message) => Add(Failed, message, "failed   " + name + ": " + message);
            engine.encError += (name, store, modified, message) => Add(Failed, message, "failed   " + name + ": " + message);
            engine.compressprogress += (name, done, total) => { };
            engine.compressfinished += (name, done, total) => { };
            engine.encProgress += (name, total) => { };
        }

        private void Add(List<string> list, string item, string line)
        {
            lock (this)
            {
                list.Add(item);
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// Scans, then waits until every chosen file is prepared or failed; BitBackup files are only
        /// catalogued, so nothing is waited for there.
        /// </summary>
        public bool Wait(TimeSpan limit)
        {
            engine.ProcessSelections();
            DateTime end = DateTime.Now + limit;
            while (engine.schType != 4 && Prepared.Count + Failed.Count < Chosen.Count)
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
