/*
 * Provides an abstract xUnit base class that gives each test instance its own temporary root with
 * separate work and data folders. Engines come from the example's Setup and NewEngine, so tests
 * see the same settings and catalog. Backup waits for every chosen file to be prepared or failed,
 * while Choose only runs selection. Query reads the catalog file directly through SQLite, and
 * Dispose removes the whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;
using ScanExample;
using ScanLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanLibrary.Tests
{
    /// <summary>
    /// Each test gets its own work and data folders; engines are set up as the example does it.
    /// </summary>
    public abstract class ScanTest : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and xUnit makes a new instance for
        /// each test, so no two tests share a root.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "scantest-" + Guid.NewGuid().ToString("N"));
        protected string Work { get { return Path.Combine(Root, "work"); } }
        protected string Data { get { return Path.Combine(Root, "data"); } }

        protected string MakeFile(string relative, string text)
        {
            string path = Path.Combine(Data, relative);
            // Creates any missing parent folders, so a relative path such as "a/b.txt" works
            // without preparing "a" first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected ScanEngine Engine()
        {
            // Setup builds the catalog only when backup.mdb is absent, so a second engine in the
            // same test reuses the catalog the first one filled.
            Program.Setup(Work);
            return Program.NewEngine(Work);
        }

        protected ScanEngine Including(params string[] folders)
        {
            ScanEngine engine = Engine();
            foreach (string folder in folders)
            {
                engine.AddToIncludeList(folder);
            }
            return engine;
        }

        /// <summary>Scans and waits until every chosen file is prepared or failed.</summary>
        protected Run Backup(ScanEngine engine)
        {
            Run run = new Run(engine);
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
            // The compression timer is static: let the last EncFinished stop it before another
            // engine starts its own.
            Thread.Sleep(200);
            return run;
        }

        /// <summary>Scans with nothing compressed, for the selection rules alone.</summary>
        protected Run Choose(ScanEngine engine)
        {
            engine.QueueLimit = 0;
            Run run = new Run(engine);
            engine.ProcessSelections();
            // Sorting makes the list independent of scan order, so tests can compare it directly
            // with an expected list.
            run.Chosen.Sort();
            return run;
        }

        protected List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Work, "backup.mdb")))
            {
                db.Open();
                SqliteCommand cmd = new SqliteCommand(sql, db);
                foreach (object value in values)
                {
                    // Values bind to the positional '?' placeholders in the order given.
                    cmd.Parameters.Add(new SqliteParameter { Value = value });
                }
                using (SqliteDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        object[] row = new object[rdr.FieldCount];
                        rdr.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            // Any error deleting the folder is swallowed, so cleanup never fails a test.
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
