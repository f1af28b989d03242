/*
 * Runs whole backup jobs end to end. Each test makes files under Data, configures a ScanEngine,
 * and runs it with Backup or Choose. It then checks the returned Run's Chosen, Prepared and Failed
 * lists against rows read back with Query from the Catalog and Patch tables. Several tests change
 * the database or the files between runs, so the order of steps matters: an earlier backup seeds
 * the catalogue, and a later write time makes the next run pick a file again. The last test calls
 * the patch routines directly, without an engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ScanExample;
using Xunit;

namespace ScanLibrary.Tests
{
    /// <summary>One test a job, through ScanEngine as the example drives it.</summary>
    public class JobTests : ScanTest
    {
        [Fact]
        public void FullBackupCataloguesCompressesAndEncryptsEachFile()
        {
            // One file sits in a subfolder, so the scan must descend into sub and report it as a
            // folder of its own.
            string a = MakeFile("a.txt", "alpha"), b = MakeFile(Path.Combine("sub", "b.txt"), "beta beta");
            ScanEngine engine = Including(Data);
            List<string> scanned = new List<string>(), unreadable = new List<string>();
            // The expected order of scanned folders is Data, then its subfolder, then the missing
            // include folder.
            engine.FScan += (name, folder) => scanned.Add(folder);
            engine.FException += (name, item, modified, accessed, created, message) => unreadable.Add(item);
            // A folder that does not exist is added to the include list. It must be reported once
            // through FScan and once through FException, and the run must still complete.
            engine.AddToIncludeList(Path.Combine(Data, "missing"));
            Run run = Backup(engine);

            // The order of Chosen is not asserted, so it is sorted before the comparison.
            Assert.Equal(new[] { a, b }, run.Chosen.OrderBy(f => f));
            Assert.Equal(new[] { Data, Path.Combine(Data, "sub"), Path.Combine(Data, "missing") }, scanned);
            Assert.Equal(new[] { Path.Combine(Data, "missing") }, unreadable);
            Assert.Equal(2, run.Prepared.Count);
            // Each catalogue row must name a prepared store file. That file under Work/temp must
            // be PrepSize bytes long, and its first zip entry, opened with Program.Password, must
            // hold the source file's text.
            foreach (object[] row in Query("SELECT FileName, StoreName, PrepSize FROM [Catalog]"))
            {
                Assert.Contains((string)row[1], run.Prepared);
                string zipPath = Path.Combine(Work, "temp", (string)row[1]);
                Assert.Equal(new FileInfo(zipPath).Length, (long)row[2]);
                using (ZipFile zip = new ZipFile(zipPath) { Password = Program.Password })
                using (StreamReader reader = new StreamReader(zip.GetInputStream(zip[0])))
                {
                    Assert.Equal(File.ReadAllText((string)row[0]), reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void FileThatTheCatalogRefusesFailsAndTheNextIsPrepared()
        {
            string refused = MakeFile("refused.txt", "refused"), next = MakeFile("next.txt", "next");
            ScanEngine engine = Engine();
            // This SQLite trigger aborts any insert whose FileName ends in refused.txt, so only
            // that file's catalogue insert fails.
            Query("CREATE TRIGGER refuse BEFORE INSERT ON [Catalog] WHEN NEW.FileName LIKE '%refused.txt' BEGIN SELECT RAISE(ABORT, 'refused'); END");
            engine.AddToIncludeFilesList(refused);
            engine.AddToIncludeFilesList(next);
            Run run = Backup(engine);
            // The refused file is the single failure, and the one prepared store name maps back to
            // next.txt, which shows the run went on past the failure.
            Assert.Single(run.Failed);
            Assert.Equal(next, Query("SELECT FileName FROM [Catalog] WHERE StoreName = ?", Assert.Single(run.Prepared)).Single()[0]);
        }

        [Fact]
        public void IncrementalByCatalogTakesOnlyTheChangedFile()
        {
            MakeFile("same.txt", "same");
            string changed = MakeFile("changed.txt", "old");
            ScanEngine engine = Including(Data);
            // This first backup catalogues both files.
            Backup(engine);

            File.WriteAllText(changed, "new");
            // Moving the write time a minute ahead makes it differ from the catalogued time even
            // if both writes fall in the same clock tick.
            File.SetLastWriteTime(changed, DateTime.Now.AddMinutes(1));
            engine = Including(Data);
            // A fresh engine with schType 1 must choose only the changed file; same.txt is
            // skipped.
            engine.schType = 1;
            Assert.Equal(new[] { changed }, Backup(engine).Chosen);
        }

        [Fact]
        public void FastPickDateTakesFilesWrittenAfterIt()
        {
            string old = MakeFile("old.txt", "old"), recent = MakeFile("new.txt", "new");
            // old is dated 2020, before the 2021 pick date, while recent keeps its current write
            // time, so only recent qualifies.
            File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1));
            ScanEngine engine = Including(Data);
            engine.schType = 2;
            engine.FileSelection = 2;
            engine.SetFastPickDate = new DateTime(2021, 1, 1);
            Assert.Equal(new[] { recent }, Choose(engine).Chosen);
        }

        [Fact]
        public void LockedFileIsReportedAs527AndTheRunFinishes()
        {
            string locked = MakeFile("locked.txt", "locked"), free = MakeFile("free.txt", "free");
            ScanEngine engine = Including(Data);
            // FileShare.None holds an exclusive handle for the whole backup. The run must still
            // prepare free.txt and record one failure whose message contains "(527)".
            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Run run = Backup(engine);
                Assert.Single(run.Prepared);
                Assert.Contains("(527)", Assert.Single(run.Failed));
            }
        }

        [Fact]
        public void BitBackupNamesBaseThenPatchThenRebuildsBase()
        {
            string file = MakeFile("db.dat", "version 1");
            // Each call builds a new engine with schType 4 and NumOfPatches 1 and runs a backup.
            // Between calls, state carries over only through the database and the files on disk.
            Func<ScanEngine> bitBackup = () =>
            {
                ScanEngine e = Including(Data);
                e.schType = 4;
                e.NumOfPatches = 1;
                Backup(e);
                return e;
            };
            bitBackup();
            // After the first run there is one Patch row and one catalogue row. The Patch row's
            // CatalogID is the row's ID, the row has PatchType 1 and the same BasePatchName, and
            // PatchCount starts at 0.
            object[] patch = Query("SELECT BasePatchName, PatchCount, CatalogID FROM Patch").Single();
            object[] row = Query("SELECT ID, PatchType, BasePatchName FROM [Catalog]").Single();
            Assert.Equal(new object[] { row[0], 1L, patch[0] }, new[] { patch[2], row[1], row[2] });
            Assert.Equal(0L, patch[1]);

            // The agent keeps the base and marks the row transferred.
            string basePath = ScanEngine.AppendBS(Path.Combine(Work, "bitbackup")) + patch[0];
            // The base copy goes under Work/bitbackup with the recorded BasePatchName, which is
            // where the later runs look for it.
            Directory.CreateDirectory(Path.GetDirectoryName(basePath));
            File.Copy(file, basePath);
            Query("UPDATE [Catalog] SET TrfResult = 0");
            File.WriteAllText(file, "version 2");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            // With a base present and new content, this run must write a patch row instead of a
            // new base.
            ScanEngine engine = bitBackup();
            object[] patchRow = Query("SELECT PatchType, TargetFile FROM [Catalog] ORDER BY ID DESC").First();
            // The newest row has PatchType 2, its TargetFile equals GenTargetFileName for patch 0,
            // and PatchCount rises to 1.
            Assert.Equal(new object[] { 2L, engine.GenTargetFileName(file, 0, "001", 0) }, patchRow);
            Assert.Equal(1L, Query("SELECT PatchCount FROM Patch").Single()[0]);

            // With the single allowed patch already used, this run deletes the base file and
            // writes a new base row. The Patch row then points to that row with PatchCount back at
            // 0.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(2));
            bitBackup();
            Assert.False(File.Exists(basePath));
            object[] rebuilt = Query("SELECT ID, PatchType FROM [Catalog] ORDER BY ID DESC").First();
            Assert.Equal(1L, rebuilt[1]);
            Assert.Equal(new[] { rebuilt[0], 0L }, Query("SELECT CatalogID, PatchCount FROM Patch").Single());

            // An empty base, left by a failed backup, is replaced by a new base of its own name.
            Directory.CreateDirectory(Path.GetDirectoryName(basePath));
            // The base is recreated at its old path with zero length before the next change.
            File.WriteAllText(basePath, "");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(3));
            bitBackup();
            // The base rebuilt after the empty file keeps the name recorded by the first run.
            Assert.Equal(patch[0], Query("SELECT BasePatchName FROM Patch").Single()[0]);
        }

        [Fact]
        public void PluginFilesCarryPluginLetterAndLinkType()
        {
            ScanEngine engine = Engine();
            string temp = engine.TempPathLocation;
            // The plugin outputs are written into the engine's own TempPathLocation, and that
            // folder is then included.
            Directory.CreateDirectory(temp);
            File.WriteAllText(Path.Combine(temp, "mail.rbexag"), "mailbox");
            File.WriteAllText(Path.Combine(temp, "db.rbsql"), "database");
            File.WriteAllText(Path.Combine(temp, "state.rbsss"), "state");
            // Only the mail and state files get AddPluginItem entries; db.rbsql has none.
            engine.AddPluginItem(1, "mail", "Incremental", "Incr1", "Exchange Server", "rbexag", "", "Incremental", "", "stamp", "mail.rbexag", "");
            engine.AddPluginItem(1, "state", "Incremental", "Incr1", "System State", "rbsss", "", "Incremental", "", "stamp", "state.rbsss", "");
            engine.AddToIncludeList(temp);
            Run run = Backup(engine);
            // The store names keep the start of the file name. They end in XD001.rbx for the mail
            // item, QF001.rbx for db.rbsql and SD001.rbx for the state item.
            Assert.Contains(run.Prepared, s => s.StartsWith("mail.rbe") && s.EndsWith("XD001.rbx"));
            Assert.Contains(run.Prepared, s => s.StartsWith("db.rbsql") && s.EndsWith("QF001.rbx"));
            Assert.Contains(run.Prepared, s => s.StartsWith("state.rb") && s.EndsWith("SD001.rbx"));
        }

        [Fact]
        public void PatchRoutinesRebuildTheModifiedFile()
        {
            // The two inputs share a head and a tail but differ in the middle and in length.
            string original = MakeFile("orig.bin", "head-unchanged-middle-tail"), modified = MakeFile("mod.bin", "head-CHANGED-tail");
            string patch = Path.Combine(Data, "p.pat"), output = Path.Combine(Data, "out.bin");
            // Both routines return 0 on success, and applying the patch to the original must
            // reproduce the modified bytes exactly.
            Assert.Equal(0, bitbackup.PwgGeneratePatch(original, modified, patch));
            Assert.Equal(0, bitbackup.PwaApplyPatch(patch, original, output));
            Assert.Equal(File.ReadAllBytes(modified), File.ReadAllBytes(output));
            // Applying the patch to an original that does not exist must return a nonzero result.
            Assert.NotEqual(0, bitbackup.PwaApplyPatch(patch, Path.Combine(Data, "missing"), output));
        }
    }
}
