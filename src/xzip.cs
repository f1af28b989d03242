/*
 * Compresses one Source file into a single-entry zip at Destination with SharpZipLib. If the
 * source cannot be opened, ProcessZip raises zipfileexception and stops. Otherwise it streams the
 * file in 64 KB blocks, raising zipprogressevent for each block, and encProgress too when a
 * password is set. After the archive is closed it raises zipfinished and then encComplete, and any
 * failure in between raises encError instead. Callers set the properties before calling
 * ProcessZip; FileCount is passed through to the events unchanged.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace rbCompress
{
    /// <summary>
    /// Writes one source file into a zip archive, AES-256 encrypted when a password is given, and
    /// reports each step through its events.
    /// </summary>
    public class xzip
    {
        public delegate void ZipProgess(string fname, long processedbytes, long totalbytes);
        public delegate void ZipFileException(string fname, string compname, DateTime moddate, string ExcepMessage, long fcount);
        public delegate void ZipComplete(string fname, long processedbytes, long totalbytes, long fcount);
        public delegate void EncryptComplete(string filename, string storename, long size, long cbytes, DateTime moddate, long fcount);
        public delegate void EncryptInProgess(string filename, string storename, long size);
        public delegate void EncryptError(string filename, string storename, string excpmessage, DateTime moddate);

        public event ZipProgess zipprogressevent;
        public event ZipFileException zipfileexception;
        public event ZipComplete zipfinished;
        public event EncryptComplete encComplete;
        public event EncryptInProgess encProgress;
        public event EncryptError encError;

        public string Source { get; set; }
        public string Destination { get; set; }
        public long FileCount { get; set; }
        public string CompPassword { get; set; }
        public string StrHexKey { get; set; }
        public string TempPathLocation { get; set; }
        public int intCompressionLevel { get; set; }
        public long EncryptBytes { get; set; }
        public int EncryptMethod { get; set; }
        public bool PreservePath { get; set; }
        public string BackupLog { get; set; }
        public string Comment { get; set; }

        public void ProcessZip()
        {
            string strStoreName = Path.GetFileName(Destination);
            // This is read before the open attempt, so even the open-failure event carries a
            // modification time.
            DateTime dtModified = File.GetLastWriteTime(Source);
            FileStream source;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                source = new FileStream(Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception excp)
            {
                zipfileexception?.Invoke(Source, strStoreName, dtModified, "File " + Source + " could not be opened for reading. " + excp.Message, FileCount);
                return;
            }
            try
            {
                bool bEncrypt = !string.IsNullOrEmpty(CompPassword);
                long lngTotal = source.Length, lngDone = 0;
                // GetFullPath matters for a bare file name: GetDirectoryName would give an empty
                // string, and CreateDirectory throws on an empty string.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Destination)));
                using (source)
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(Destination)))
                {
                    zip.SetLevel(intCompressionLevel);
                    zip.SetComment(Comment);
                    zip.Password = bEncrypt ? CompPassword : null;
                    // CleanName drops a drive letter or leading slash and turns backslashes into
                    // forward slashes, which keeps the folder path inside the entry name.
                    ZipEntry entry = new ZipEntry(PreservePath ? ZipEntry.CleanName(Source) : Path.GetFileName(Source));
                    entry.DateTime = dtModified;
                    entry.Size = lngTotal;
                    // A key size of 256 with a password gives AES encryption; 0 together with a
                    // null password leaves the entry unencrypted.
                    entry.AESKeySize = bEncrypt ? 256 : 0;
                    zip.PutNextEntry(entry);
                    byte[] buffer = new byte[65536];
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zip.Write(buffer, 0, count);
                        lngDone += count;
                        // Progress counts uncompressed bytes read. For example, a 150000-byte file
                        // reports 65536, then 131072, then 150000.
                        zipprogressevent?.Invoke(Source, lngDone, lngTotal);
                        if (bEncrypt)
                        {
                            encProgress?.Invoke(Source, strStoreName, lngDone);
                        }
                    }
                    zip.CloseEntry();
                }
                zipfinished?.Invoke(Source, lngDone, lngTotal, FileCount);
                // The size argument is EncryptBytes as the caller set it, not measured here. The
                // archive length is read after the using block, so the zip stream has been flushed
                // and closed.
                encComplete?.Invoke(Source, strStoreName, EncryptBytes, new FileInfo(Destination).Length, dtModified, FileCount);
            }
            catch (Exception excp)
            {
                // Failures after the source was opened, including failing to create the archive,
                // arrive here even when no password is used.
                encError?.Invoke(Source, strStoreName, excp.Message, dtModified);
            }
        }
    }
}
