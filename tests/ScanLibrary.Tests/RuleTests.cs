/*
 * Checks the selection rules a scan applies before cataloguing, and the helpers that jobs rely on.
 * SelectionRuleTests drive a ScanEngine through Choose and compare the Chosen list after setting
 * global filter rows, exclude lists, name masks, attribute, size and date filters, overlapping
 * include folders, cancellation, and a run that prepares nothing. HelperTests call naming,
 * character, attribute, logging and snapshot-bookkeeping methods directly and check their exact
 * results. Static state such as the clsLog fields is set inside the tests that use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ScanExample;
using Xunit;

namespace ScanLibrary.Tests
{
    /// <summary>The selection rules that a scan applies before a file is catalogued.</summary>
    public class SelectionRuleTests : ScanTest
    {
        [Fact]
        public void GlobalFilterFormsExcludeTheirFiles()
        {
            // keep.txt and a.log1 must survive. Each of the other files matches one pattern, and
            // a.LOG matches *.log in spite of its case.
            string keep = MakeFile("keep.txt", "k"), log1 = MakeFile("a.log1", "k");
            foreach (string name in new[] { "mytmpfile.doc", "x.bak", "a.LOG", "doc.txt~", "~lock.doc", "skipme-here.txt" })
            {
                MakeFile(name, "x");
            }
            ScanEngine engine = Including(Data);
            foreach (string pattern in new[] { "*tmp*", "*.ba*", "*.log", "*~", "~*", "skipme", "%Nothing%" })
            {
                Query("INSERT INTO GlobalFilters (Pattern) VALUES (?)", pattern);
            }
            // Chosen must come in this order, a.log1 before keep.txt.
            Assert.Equal(new[] { log1, keep }, Choose(engine).Chosen);

            // The test folders lie under the temporary folder.
            Query("INSERT INTO GlobalFilters (Pattern) VALUES (?)", "%Temporary%");
            // After %Temporary% is added, a new engine chooses nothing at all.
            Assert.Empty(Choose(Including(Data)).Chosen);
        }

        [Fact]
        public void ExcludedFoldersAndExactNamesAreSkipped()
        {
            string keep = MakeFile("keep.txt", "k"), near = MakeFile(Path.Combine("sub", "Logs.txt"), "k");
            MakeFile(Path.Combine("Logs", "a.txt"), "x");
            MakeFile(Path.Combine("LogsOld", "b.txt"), "x");
            MakeFile(Path.Combine("sub", "Logs"), "x");
            ScanEngine engine = Including(Data);
            // For Data, this exclude entry reduces to the relative pattern Logs*. That pattern
            // also drops LogsOld, and the file named exactly Logs in sub is dropped while
            // sub/Logs.txt is kept.
            engine.AddToExcludeList(Path.Combine(Data, "Logs") + "\\*");
            engine.AddToExcludeList("/elsewhere/sub\\*");
            Assert.Equal("Logs*", engine.getCurrentExcludeList(Data, engine.FinalExcludeList));
            Assert.Equal(new[] { keep, near }, Choose(engine).Chosen);
        }

        [Fact]
        public void NameMasksApplyToFoldersAndSingleFiles()
        {
            string a = MakeFile("a.txt", "k"), single = MakeFile(Path.Combine("other", "plain.doc"), "k");
            MakeFile("b.doc", "x");
            MakeFile("secret.txt", "x");
            ScanEngine engine = Including(Data);
            // In the folder scan, the include mask drops b.doc and the exclude mask drops
            // secret.txt.
            engine.AddtoASInclude("*.txt");
            engine.AddtoASExclude("secret*");
            // Of the single files, plain.doc is kept although it fails *.txt, while secret.doc is
            // dropped by the exclude mask.
            engine.AddToIncludeFilesList(single);
            engine.AddToIncludeFilesList(MakeFile(Path.Combine("other", "secret.doc"), "x"));
            Assert.Equal(new[] { a, single }, Choose(engine).Chosen);
        }

        [Fact]
        public void HiddenAndReadOnlyFilesAreExcluded()
        {
            string keep = MakeFile("keep.txt", "k");
            MakeFile(".hidden.txt", "x");
            File.SetAttributes(MakeFile("ro.txt", "x"), FileAttributes.ReadOnly);
            ScanEngine engine = Including(Data);
            engine.ExcludeHiddenFiles = true;
            engine.ExcludeReadOnlyFiles = true;
            // Only keep.txt may remain, so both .hidden.txt and the read-only ro.txt must be
            // dropped.
            Assert.Equal(new[] { keep }, Choose(engine).Chosen);
        }

        [Fact]
        public void SizeAndDateFiltersKeepFilesInsideTheirRangesInFoldersAndAlone()
        {
            Func<string, string, bool, string> file = (folder, name, dated) =>
            {
                // Files named small get one byte and the others get 50. Dated files are set to
                // June 2000, while undated ones keep the current time.
                string path = MakeFile(Path.Combine(folder, name), name.StartsWith("small") ? "x" : new string('m', 50));
                if (dated) File.SetLastWriteTime(path, new DateTime(2000, 6, 1));
                return path;
            };
            string fits = file("in", "fits.txt", true), fitsAlone = file("other", "fits.txt", true);
            file("in", "small.txt", true);
            file("in", "undated.txt", false);
            ScanEngine engine = Including(Path.Combine(Data, "in"));
            engine.IncludeSizeFilter = true;
            // With a range of 10 to 100 bytes and dates in 2000, only the fits files pass, both in
            // the folder and among the single files.
            engine.MinFileSize = 10;
            engine.MaxFileSize = 100;
            engine.IncludeDateFilter = true;
            engine.MinDate = new DateTime(2000, 1, 1);
            engine.MaxDate = new DateTime(2001, 1, 1);
            engine.AddToIncludeFilesList(fitsAlone);
            engine.AddToIncludeFilesList(file("other", "small.txt", true));
            engine.AddToIncludeFilesList(file("other", "undated.txt", false));
            Assert.Equal(new[] { fits, fitsAlone }, Choose(engine).Chosen);
        }

        [Fact]
        public void PathReachedFromTwoIncludeFoldersIsTakenOnce()
        {
            string a = MakeFile("a.txt", "k"), b = MakeFile(Path.Combine("sub", "b.txt"), "k");
            // b.txt can be reached from both include folders but must appear once.
            Assert.Equal(new[] { a, b }, Choose(Including(Data, Path.Combine(Data, "sub"))).Chosen);
        }

        [Fact]
        public void CancelStopsTheScan()
        {
            MakeFile("a.txt", "k");
            MakeFile("b.txt", "k");
            MakeFile("c.txt", "k");
            ScanEngine engine = Including(Data);
            // The first FInfo event cancels the engine, so only one file is chosen.
            engine.FInfo += (name, source, modified, accessed, created, size) => engine.Canceled = true;
            Assert.Single(Choose(engine).Chosen);
            Thread.Sleep(600); // a timer tick of the canceled engine stops the static timer
        }

        [Fact]
        public void QueueLimitZeroCompressesNothing()
        {
            MakeFile("a.txt", "k");
            Run run = Choose(Including(Data));
            // The wait gives background compression time to act, and Prepared must still be empty
            // afterwards.
            Thread.Sleep(1500);
            Assert.Single(run.Chosen);
            Assert.Empty(run.Prepared);
        }
    }

    /// <summary>Names, helpers, logging and the snapshot bookkeeping that the jobs rest on.</summary>
    public class HelperTests : ScanTest
    {
        [Fact]
        public void StoreAndPatchNamesFollowTheirLayout()
        {
            ScanEngine engine = new ScanEngine();
            // With StoreNameChars at 4, the name part becomes My_F: the space turns into an
            // underscore and the rest is cut.
            engine.StoreNameChars = 4;
            string crc = engine.CalculateCRC(@"C:\dir\My File.txt"), crcA = engine.CalculateCRC(@"C:\d\a.txt");
            Assert.Matches("^[0-9A-F]{1,4}$", crc);
            // The expected name has the CRC after the dot and the last argument, 1234, zero-padded
            // to twelve digits.
            Assert.Matches(@"^My_F_\d{12}\." + crc + @"00000000123400000056\dFNN001\.rbx$", engine.StoreNameCreate(@"C:\dir\My File.txt", "001", 5, 3, 0, "", 0, 1234));
            // The UNC source gives a B marker where the drive path at 309 gives F; the dummy name
            // below carries P.
            Assert.Contains("0000005" + "92" + "BNN", engine.StoreNameCreate(@"\\server\share\a.txt", "001", 5, 4, 1, "", 0, 1));
            Assert.Matches(@"^x.rb_\d{12}\.00000000000000000000" + "0000007" + @"67PNN001\.rbx$", engine.DummyStoreNameCreate(@"C:\bb\x.rbp", "001", 7, 4, 2, "", 1, 99));
            // The base name is the folder prefix, the CRC, the number as seven digits, and the
            // name letters without the dot, followed by .rbb. Passing true drops the folder
            // prefix.
            Assert.Equal(@"ext\" + crcA + "0000042atxt.rbb", engine.GenBaseFileName(@"C:\d\a.txt", "ext", 42, false));
            Assert.Equal(crcA + "0000042atxt.rbb", engine.GenBaseFileName(@"C:\d\a.txt", "ext", 42, true));
            // The target name has the same stem as the base, plus patch and the patch number, with
            // .rbp.
            Assert.Equal(@"ext\" + crcA + "0000042atxtpatch3.rbp", engine.GenTargetFileName(@"C:\d\a.txt", 3, "ext", 42));
        }

        [Fact]
        public void GeneralHelpersFlagAndReplaceForbiddenCharacters()
        {
            General general = new General();
            // A colon and a CJK character are flagged, but an accented Latin letter is not. Each
            // flagged character is replaced by an underscore, and null gives an empty string.
            Assert.True(general.ContainsUnicodeCharacter("a:b"));
            Assert.True(general.ContainsUnicodeCharacter("文"));
            Assert.False(general.ContainsUnicodeCharacter("café.txt"));
            Assert.Equal("a_b_é", general.ReplacedUnicodeFilename("a:b文é"));
            Assert.Equal("", general.ReplacedUnicodeFilename(null));

            string readOnly = MakeFile("ro.txt", "x");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            // ResetArchive returns true on a read-only file and leaves ReadOnly as its only
            // attribute. It also returns true for a path that does not exist.
            Assert.True(general.ResetArchive(readOnly));
            Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(readOnly));
            Assert.True(general.ResetArchive(Path.Combine(Data, "missing.txt")));
        }

        [Fact]
        public void LogLinesGoByLevelAndLogType()
        {
            Directory.CreateDirectory(Data);
            clsLog.strSessionLog = Path.Combine(Data, "session.log");
            clsLog.strBackupLog = Path.Combine(Data, "backup.log");
            clsLog.strVersion = "9.9";
            // At level 1 the level-2 message is dropped. The last argument picks the file: 0 for
            // the session log, with the version before the text, and 1 for the backup log, without
            // it.
            clsLog.intLogLevel = 1;
            clsLog.WriteLog("too detailed", 2, 0);
            clsLog.WriteLog("for the session", 1, 0);
            clsLog.WriteLog("for the backup", 1, 1);
            Assert.EndsWith(" 9.9 for the session", File.ReadAllText(clsLog.strSessionLog).Trim());
            string backup = File.ReadAllText(clsLog.strBackupLog);
            Assert.Contains(" for the backup", backup);
            Assert.DoesNotContain("9.9", backup);
        }

        [Fact]
        public void SnapshotBookkeepingMarksAMissingCopyAs528()
        {
            cPrepSet set = new cPrepSet();
            cFile copied = new cFile { OriginalName = "a", VssBackupRequired = true, VssBackupFile = MakeFile("1a", "x") };
            cFile missing = new cFile { OriginalName = "b", VssBackupRequired = true, VssBackupFile = Path.Combine(Data, "2b") };
            foreach (cFile item in new[] { copied, missing })
            {
                // Each file is counted and added, so VSSOpenFilesList lists both of them.
                set.IncrementVssRequiredFileCount();
                set.AddFileToVSSCollection(item);
            }
            Dictionary<string, cFile> open = set.VSSOpenFilesList();
            Assert.Equal(2, open.Count);
            set.UpdateVssOpenFileList(open);

            // One copy exists and one is missing, which gives one done, one error, one not
            // prepared and none still in process.
            Assert.Equal(new long[] { 1, 1, 1, 0 }, new[] { set.VssFileCopyDoneCount, set.VssFileCopyErrorCount, set.FilesNotPrepared, set.VssFileProcessCount });
            Assert.Equal(528, missing.ErrorNumber);
            // The missing copy gets error 528 and RBS_PREPARED, and the open list empties.
            Assert.Equal(constants.RBS_PREPARED, missing.BackupStatus);
            Assert.Empty(set.VSSOpenFilesList());
            // CheckVSSCollection returns the item once and null after that, so a lookup removes
            // its entry.
            Assert.Same(copied, set.CheckVSSCollection(copied));
            Assert.Null(set.CheckVSSCollection(copied));
        }
    }
}
