/*
 * Selects files for a backup run and feeds them through compression and encryption.
 * ProcessSelections walks each include folder and each include file with the file-system library's
 * filters. For each candidate, FileSelectionMet applies de-duplication, global filters and the
 * archive-bit, date, database or patch rules, and AppendCatalog writes a catalog row and queues
 * non-patch files in arrCompItems. A 500 ms timer starts compression only after scanning ends,
 * launching at most one background CompressFiles thread per tick, while the compressor's callbacks
 * update the mcPrepSet counters, currThreadCount and the catalog and raise this class's events.
 * With EnableVSS on, files on local fixed drives that cannot be opened for reading go to a
 * shadow-copy pass, which runs once every other file is settled; configuration properties must be
 * set before ProcessSelections, because InitializeDB copies them into a new dbMod.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using Xceed.FileSystem;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using rbstam;
using rbCompress;
using VssLibrary;

namespace ScanLibrary
{
    /// <summary>
    /// Raises its events to COM clients through the IScanEngine source interface. ProcessSelections
    /// replaces arrCompItems but does not reset the counters or FileList, so a second run on the
    /// same instance starts from the previous totals unless the caller resets them through the
    /// property setters or clears FileList.
    /// </summary>
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(IScanEngine))]
    public class ScanEngine
    {
        /// <summary>
        /// Raised from the library's item and byte progress while a folder is being scanned, so it
        /// reports items seen by the scan before this class's own selection rules run.
        /// </summary>
        public delegate void FileSelected(string filename, string sourceFilename, DateTime modifiedDate, DateTime accessedDate, DateTime createdDate);
        public delegate void FileException(string filename, string sourceFilename, DateTime modifiedDate, DateTime accessedDate, DateTime createdDate, Exception excpmessage);
        public delegate void SelectedFile(string filename, string sourceFilename, DateTime modifiedDate, DateTime accessedDate, DateTime createdDate, long FileSize);
        /// <summary>
        /// The progress, completion and exception delegates below pass numbers and dates as
        /// strings; the private handlers convert the compressor's longs and DateTimes with
        /// Convert.ToString or ToString before raising them.
        /// </summary>
        public delegate void CZipProgess(string filename, string bytesprocessed, string totalbytes);
        /// <summary>
        /// Raised for compression failures, locked files that cannot go through the shadow-copy
        /// pass, catalog rows that could not be written, and shadow-copy items left with error
        /// number 528.
        /// </summary>
        public delegate void CZipFileException(string filename, string compname, string moddate, string excp);
        public delegate void CZipComplete(string filename, string bytesprocessed, string totalbytes);
        /// <summary>
        /// totalbytes carries the original size, cbytes the size written to the store, and bUpdate
        /// the text of the catalog update's bool result, so "True" or "False".
        /// </summary>
        public delegate void CEncryptComplete(string filename, string storename, string totalbytes, string cbytes, string lastmoddate, string bUpdate);
        public delegate void CEncryptError(string filename, string compname, string moddate, string excepmessage);
        public delegate void CEncryptProgress(string filename, string totalbytes);
        /// <summary>
        /// Raised for each file that passes FileSelectionMet, just before its catalog row is
        /// written, with the three dates and the size formatted as strings.
        /// </summary>
        public delegate void SelectedFileInfo(string filename, string sourcefilename, string lastmodDate, string lastAccDate, string createdDate, string Filesize);
        public delegate void ScanningFolderEvent(string filename, string sourcefilename);
        /// <summary>
        /// Raised when the scanning library reports an exception for an item; the last argument is
        /// the full text from Exception.ToString.
        /// </summary>
        public delegate void FileExcpEvent(string filename, string sourcefilename, string lastmodDate, string lastAccDate, string createdDate, string excpmessage);

        /// <summary>
        /// Values of intschType, set through schType. Only BACKUP_PATCH takes the patch branches of
        /// FileSelectionMet and AppendCatalog, BACKUP_FULL accepts every file that survives the
        /// filters and global filters, and incremental and differential share one rule.
        /// </summary>
        private const int BACKUP_FULL = 3;
        private const int BACKUP_INCREMENTAL = 1;
        private const int BACKUP_DIFFERENTIAL = 2;
        private const int BACKUP_PATCH = 4;

        /// <summary>
        /// The last argument of clsLog.WriteLog chooses the target log; the argument before it is a
        /// level from 0 to 3 as used in this class.
        /// </summary>
        private const int SESSION_LOG = 0;
        private const int BACKUP_LOG = 1;
        private const int DEBUG_LOG = 2;

        // INCLUDE AND EXCLUDE ARRAYS  
        private ArrayList m_sFinalInclude;
        /// <summary>
        /// Excluded paths. For each include folder, only the entries that begin with that folder
        /// are turned into leaf-name patterns by getCurrentExcludeList.
        /// </summary>
        private ArrayList m_sFinalExclude;
        /// <summary>
        /// Name patterns for the library's NameFilter. Each Addto method also appends the pattern
        /// to the matching pipe-separated string, and that string is what GetFilters and
        /// GetFileFilters read.
        /// </summary>
        private ArrayList m_sASExclude;
        private ArrayList m_sASInclude;
        /// <summary>
        /// Single files to back up, handled after all include folders and checked with
        /// GetFileFilters and isFileApplicable instead of a folder walk.
        /// </summary>
        private ArrayList m_sFinalIncludeFiles;

        //include/exclude parms   
        private long m_MaxFileSize;
        /// <summary>
        /// Size and date limits apply only when IncludeSizeFilter or IncludeDateFilter is true; the
        /// dates are checked against write, access and creation times together.
        /// </summary>
        private long m_MinFileSize;
        private DateTime m_MinDate;
        private DateTime m_MaxDate;
        /// <summary>
        /// Pipe-separated copies of the lists, built as items are added; an empty string means no
        /// pattern and makes the filter builders skip that filter.
        /// </summary>
        private string m_sIncludeList;
        private string m_sExcludeList;
        private string m_sASIncludeList;
        private string m_sASExcludeList;
        /// <summary>
        /// Attribute exclusions: each true flag adds one attribute filter, for hidden, read-only,
        /// system, temporary or reparse-point files.
        /// </summary>
        private bool m_bSkipReadOnly;
        private bool m_bSkipSystem;
        private bool m_bSkipTemp;
        private bool m_bSkipHidden;
        /// <summary>
        /// Reparse-point files are excluded and subfolders are scanned unless a caller turns these
        /// off.
        /// </summary>
        private bool m_bSkipReparsePointFiles = true;
        private bool m_bIncludeSubFolder = true;
        private bool m_bDateFilter;
        private bool m_bSizeFilter;

        /// <summary>
        /// Static, so every instance shares one timer reference; each ProcessSelections call
        /// assigns a new 500 ms timer and hooks this instance's handler to it.
        /// </summary>
        private static System.Timers.Timer compTimer;

        /// <summary>
        /// Folder that receives compressed output (TempPathLocation). File names under it with a
        /// plugin extension are treated as plugin items by checkPluginExt.
        /// </summary>
        private string TempPath;
        /// <summary>
        /// Folder holding base patch files (BitBackupTemp). Base names from the Patch table are
        /// resolved under it, and AppendCatalog names patch targets under it.
        /// </summary>
        private string BitBackupRefPath;
        /// <summary>
        /// Folder for shadow-copy output (VssTempPath). Snapshot copies land here under an
        /// index-prefixed name and are renamed to the plain file name before compression.
        /// </summary>
        private string VssTempFolder;
        /// <summary>
        /// Change-detection rule for incremental, differential and patch runs: 0 reads the archive
        /// attribute, 1 asks dbMod whether the file changed, and 2 compares UTC times with
        /// m_fastpickdate. Any other value leaves the change result false.
        /// </summary>
        int FileSelectionMethod;
        //override variable to force archive bit usage.
        private bool FirstBackupOverride;
        /// <summary>
        /// Cut-off for selection method 2, compared with a file's LastWriteTimeUtc and
        /// CreationTimeUtc, so it should hold a UTC time; a file newer by either time is included.
        /// </summary>
        DateTime m_fastpickdate;

        /// <summary>
        /// Connection used only by the patch queries in FileSelectionMet. InitiateConnection
        /// replaces it with a newly opened one whenever it is not open, and ProcessSelections
        /// closes it at the end of the run.
        /// </summary>
        public OleDbConnection oleDB = new OleDbConnection();

        /// <summary>
        /// Connection string built from the registry by InitiateConnection and cached here; while
        /// it is null, each call reads the registry again.
        /// </summary>
        public string _DBPath;
        public string _ConnString = null;
        public int intDBType;
        private string sDBDatabase;
        private string sDBServer;
        private string sDBUser;
        private string sDBPass;

        /// <summary>
        /// Backup set ID. It is copied into dbMod and concatenated into the patch query, so only
        /// Patch rows of this set are found.
        /// </summary>
        private long lngSetID;
        private string strDBError;
        private string strExtension;
        private string strSecureKey;
        private string mUnsecurekey;
        private string strHexKey;
        /// <summary>
        /// Encryption method passed to the compressor and dbMod. EncFinished records 0 in the
        /// catalog as 2 and any other value as itself.
        /// </summary>
        private int intEncryptMethod;
        private string strStorename;

        /// <summary>
        /// Plugin and patch fields shared across one file's steps. FileSelectionMet sets
        /// strBasePatchName, intPatchType, strTargetFile and strFullPFolder, and AppendCatalog
        /// reads them for the same file, so the two calls must run back to back with no other file
        /// in between.
        /// </summary>
        private string strPluginName;
        private string strDepFolder;
        private string strBackupStamp;
        private string strBasePatchName;
        private long lngPatchCount;
        private long lngBaseRes;
        private long lngPatchResult;
        private string strPatchName;
        private string strFullPFolder;

        /// <summary>
        /// Running file number, raised by AppendCatalog before each store name is built. It is the
        /// seven-digit count in names and becomes cFile.FileCount, which the callbacks turn back
        /// into an arrCompItems index as fcount - 1.
        /// </summary>
        private long lngschFilesToProcess;
        private int intschType;
        /// <summary>
        /// Link kind for plugin files: 1 when the plugin item's dependent folder is "Full",
        /// otherwise 2. Non-plugin files keep whatever value was last set.
        /// </summary>
        private int intLinkType;
        /// <summary>
        /// Number of leading file-name characters kept in store names; 0 or less leaves the name
        /// prefix out.
        /// </summary>
        private int intStoreNameChars;

        /// <summary>
        /// Patch kind on patch runs: 1 starts a new base and 2 stores a patch against an existing
        /// base. It is also the ResultCode that picks B or P in the store name.
        /// </summary>
        private int intPatchType;
        private string strTargetFile;

        /// <summary>
        /// Selection totals, raised once per catalogued file in AppendCatalog and mirrored into
        /// dbMod; mfullsize and mlngBytesSelected both add the same size.
        /// </summary>
        private long mlngFilesSelected;
        private long mfullsize;
        private long mlngBytesSelected;
        private long mlngFullCount;

        /// <summary>
        /// Set when a shadow-copy backup is started. While it is true, later calls of the VSS
        /// process methods do not build or start another one.
        /// </summary>
        private bool bOpenFilesBackupInProgress;

        /// <summary>
        /// Sum of the original sizes of files whose encryption finished, pushed to dbMod as
        /// TotalBytesPrepared.
        /// </summary>
        private long mlngBytesPrepared;
        /// <summary>
        /// Patch threshold: an existing base takes a new patch only while its PatchCount is below
        /// this value; otherwise a new base is started.
        /// </summary>
        private long mlngNumOfPatches;
        private long mlngThresholdSize;

        private General clsgen = new General();
        /// <summary>
        /// Compression queue of cFile entries in catalog order. In non-patch runs, position i holds
        /// the file whose FileCount is i + 1, and that is how the compressor callbacks find their
        /// item.
        /// </summary>
        private ArrayList arrCompItems;

        /// <summary>
        /// numThreads is the cap used by BCCompress. It is set from GetNumThreads and forced to 1
        /// after a successful shadow copy. currThreadCount counts started compressions and is
        /// lowered by the finish and error callbacks, never below 0.
        /// </summary>
        int numThreads = 3;
        private int ThreadsPerCore = 1;
        int currThreadCount;

        string strComment;
        System.Threading.Thread compThread;

        private string strBackupLog;
        private string strSessionLog;
        private int intLogLevel;

        private string strVersion;
        /// <summary>
        /// Global filter strings loaded from dbMod by InitializeDB and checked for every candidate
        /// by CheckGlobalFilters.
        /// </summary>
        private ArrayList globalfilters;

        private bool bCanceled;
        private bool bDBOpen;
        /// <summary>
        /// True while ProcessSelections scans. The timer starts no compression until it is false,
        /// and the end-of-run checks in EncFinished and EncError also wait for it.
        /// </summary>
        private bool bProcessing;

        /// <summary>
        /// Every path seen by FileSelectionMet, mapped to the order in which it was first seen. A
        /// repeated path is rejected, and entries stay until a caller clears the field.
        /// </summary>
        public Dictionary<string, long> FileList = new Dictionary<string, long>();
        long lngCount;
        /// <summary>
        /// Shadow-copy switch read from the EnableVSS registry value, which counts as "True" when
        /// absent. When false, locked files are reported as not prepared instead of being queued
        /// for a snapshot.
        /// </summary>
        bool bEnableVSS;

        public VssLibrary.Session vssLib = null;
        public RemoteExchClient.VssClient vssLib64 = null;
        /// <summary>
        /// Chooses the remote VSS client over the in-process session. GetNumThreads sets it from
        /// the plugin key's 64Bit value or from a running, named agent service.
        /// </summary>
        public bool is64Bit = false;
        /// <summary>
        /// Counters and shadow-copy state shared by the timer, the compression threads and the
        /// callbacks: files loaded, prepared and not prepared, batch progress, and the open-file
        /// collection.
        /// </summary>
        private cPrepSet mcPrepSet = new cPrepSet();

        private long mlngBatchFilesTransfered;
        /// <summary>
        /// Batch window. The timer compresses only while mlngBatchFilesTransfered is below this
        /// limit, and BCCompress stops starting items once LoadedCount reaches it.
        /// </summary>
        private long mlngQueueLimit;

        /// <summary>
        /// Lock shared by BCCompress's queue scan and by the callbacks that change currThreadCount
        /// or the counters.
        /// </summary>
        private Object lockthis = new Object();

        /// <summary>
        /// Root names of fixed drives, such as C:\, used by isFileLocal to decide whether a locked
        /// file can go through a shadow copy.
        /// </summary>
        ArrayList LocalDrives;

        /// <summary>
        /// Database helper created by InitializeDB. Selection method 1, catalog writes and
        /// prep-size updates all go through it, so it must exist before the first file is checked.
        /// </summary>
        private DBModule.modDB dbMod;
        /// <summary>
        /// Files returned by the latest folder scan; each include folder replaces the array.
        /// </summary>
        public AbstractFile[] absFiles;

        #region "events"
        private FileSelected onFileSelected;

        /// <summary>
        /// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
        /// calls cannot lose a handler; every event below uses the same pattern.
        /// </summary>
        public event FileSelected FileSelectedEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {onFileSelected += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{onFileSelected -= value;}
        }

        private FileException onFileException;

        public event FileException FileExceptionEvent
        {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add{onFileException += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{onFileException -= value;}
        }

        private SelectedFile onSelectedFile;

        public event SelectedFile SelectedFileEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add{ onSelectedFile += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{ onSelectedFile -= value;}
        }
        
        /// <summary>
        /// The compression, encryption and file-info handlers are invoked without a null check, so
        /// a subscriber is expected before ProcessSelections; with none attached, the invoking line
        /// throws.
        /// </summary>
        private CZipProgess onCompressProgress;

        public event CZipProgess compressprogress
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add{ onCompressProgress += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{ onCompressProgress -= value;}
        }

        private CZipFileException onCompressException;

        public event CZipFileException compressexception
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add{onCompressException += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{onCompressException -= value;}
        }
        
        private CZipComplete onCompressFinished;

        public event CZipComplete compressfinished
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add{onCompressFinished += value;}
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove{onCompressFinished -= value;}
        }
        
        private CEncryptComplete onEncComplete;

        public event CEncryptComplete encComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onEncComplete += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onEncComplete -= value; }
        }

        private CEncryptError onEncError;

        public event CEncryptError encError
        {
            [System.Runtime.CompilerServices.MethodImpl(
                                System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onEncError += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onEncError -= value; }
        }
        
        private CEncryptProgress onEncProgress;

        public event CEncryptProgress encProgress
        {
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onEncProgress += value; }
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onEncProgress -= value; }
        }

        private SelectedFileInfo onFileInfo;

        public event SelectedFileInfo FInfo
        {
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onFileInfo += value; }
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onFileInfo -= value; }
        }
        
        private ScanningFolderEvent onFolderScan;

        public event ScanningFolderEvent FScan
        {
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onFolderScan += value; }
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onFolderScan -= value; }
        }

        private FileExcpEvent onFileExcp;

        public event FileExcpEvent FException
        {
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { onFileExcp += value; }
            [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { onFileExcp -= value; }
        }

        #endregion

        /// <summary>
        /// Sets up empty lists and pattern strings and sets the library license key. It then reads
        /// the thread count, shadow-copy and platform settings from the registry before any scan.
        /// </summary>
        public ScanEngine()
        {
            m_sFinalInclude = new ArrayList();
            m_sFinalExclude = new ArrayList();
            m_sASExclude = new ArrayList();
            m_sASInclude = new ArrayList();
            m_sFinalIncludeFiles = new ArrayList();
            globalfilters = new ArrayList();
            m_sIncludeList = string.Empty;
            m_sExcludeList = string.Empty;
            m_sASIncludeList = string.Empty;
            m_sASExcludeList = string.Empty;
            Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";
            // GetNumThreads also fills LocalDrives, and the following LoadDrives call rebuilds the
            // list, so it is filled even when GetNumThreads fails early.
            numThreads = GetNumThreads();
            LoadDrives();
            lngCount = 0;
        }

        /// <summary>
        /// Cancellation flag read between scanned items, on each timer tick and inside BCCompress.
        /// Threads that are already compressing are not stopped by it; the VSS methods pass it on
        /// as CancelBackup.
        /// </summary>
        public bool Canceled
        {
            set { bCanceled = value; }
            get { return bCanceled; }
        }

        public long QueueLimit
        {
            set { mlngQueueLimit = value; }
            get { return mlngQueueLimit; }
        }

        /// <summary>
        /// Returns the live list, so items added through it are scanned by ProcessSelections but do
        /// not reach the pipe-separated m_sIncludeList string.
        /// </summary>
        public ArrayList FinalIncludeList
        {
            get { return m_sFinalInclude; }
        }

        public string VssTempPath
        {
            get { return VssTempFolder; }
            set { VssTempFolder = value; }
        }

        public ArrayList FinalExcludeList
        {
            get { return m_sFinalExclude; }
        }

        public ArrayList ASExcludeList
        {
            get { return m_sASExclude; }
        }
        public ArrayList ASIncludeList
        {
            get { return m_sASInclude; }
        }

        public string BackupLog
        {
            set { strBackupLog = value; }
            get { return strBackupLog; }
        }

        public string Version
        {
            set { strVersion = value; }
            get { return strVersion; }
        }

        public int LogLevel
        {
            set { intLogLevel = value; }
            get { return intLogLevel; }
        }

        public string SessionLog
        {
            set { strSessionLog = value; }
            get { return strSessionLog; }
        }

        public bool SetFirstBackupOverride
        {
            set { FirstBackupOverride = value; }
            get { return FirstBackupOverride; }
        }
        public bool IncludeSubFolder
        {
            set { m_bIncludeSubFolder = value; }
            get { return m_bIncludeSubFolder; }
        }
        public bool IncludeDateFilter
        {
            set { m_bDateFilter = value; }
            get { return m_bDateFilter; }
        }
        public bool IncludeSizeFilter
        {
            set { m_bSizeFilter = value; }
            get { return m_bSizeFilter; }
        }
        public bool ExcludeTempFiles
        {
            set { m_bSkipTemp = value; }
            get { return m_bSkipTemp; }
        }
        public bool ExcludeReadOnlyFiles
        {
            set { m_bSkipReadOnly = value; }
            get { return m_bSkipReadOnly; }
        }
        public bool ExcludeSystemFiles
        {
            set { m_bSkipSystem = value; }
            get { return m_bSkipSystem; }
        }
        public bool ExcludeHiddenFiles
        {
            set { m_bSkipHidden = value; }
            get { return m_bSkipHidden; }
        }
        public bool ExcludeReparsePointFiles
        {
            set { m_bSkipReparsePointFiles = value; }
            get { return m_bSkipReparsePointFiles; }
        }        
        /// <summary>
        /// Write-only limits; both are passed to the size filter only when IncludeSizeFilter is
        /// true.
        /// </summary>
        public long MaxFileSize
        {
            set
            {
                m_MaxFileSize = value;
            }
        }
        public long MinFileSize
        {
            set
            {
                m_MinFileSize = value;
            }
        }
        public DateTime MaxDate
        {
            set
            {
                m_MaxDate = value;
            }
        }

        public DateTime MinDate
        {
            set
            {
                m_MinDate = value;
            }
        }

        public DateTime SetFastPickDate
        {
            set
            {
                m_fastpickdate = value;
            }
            get
            {
                return m_fastpickdate;
            }
        }
        #region properties
        #endregion
        /// <summary>
        /// Raises the transfer count that OnCompTimedEvent compares with QueueLimit; ResetBatch
        /// sets it back to 0.
        /// </summary>
        public void IncrementBatchFilesTransfered()
        {
            mlngBatchFilesTransfered++;
        }

        /// <summary>
        /// Opens a new batch window by zeroing the transfer count and mcPrepSet's batch and loaded
        /// counts, which lets the timer compress again up to QueueLimit.
        /// </summary>
        public void ResetBatch()
        {
            mlngBatchFilesTransfered = 0;
            mcPrepSet.BatchFilesProcessed = 0;
            mcPrepSet.LoadedCount = 0;
        }
        /// <summary>
        /// Adds a folder to scan and keeps a pipe-joined copy: adding C:\A and then C:\B leaves
        /// m_sIncludeList as C:\A|C:\B.
        /// </summary>
        public void AddToIncludeList(string includeItem)
        {
            m_sFinalInclude.Add(includeItem);
            m_sIncludeList += (m_sIncludeList == string.Empty) ? includeItem : "|" + includeItem;
        }

        /// <summary>
        /// Adds one file path to the files handled after the folders; no pipe-joined copy is kept
        /// for this list.
        /// </summary>
        public void AddToIncludeFilesList(string includeItem)
        {
            m_sFinalIncludeFiles.Add(includeItem);

           
        }

        public void AddToExcludeList(string excludeItem)
        {
            m_sFinalExclude.Add(excludeItem);
            m_sExcludeList += (m_sExcludeList == string.Empty) ? excludeItem : "|" + excludeItem;
        }

        /// <summary>
        /// Adds a name pattern. For example, *.tmp and then *.bak give *.tmp|*.bak, which both
        /// filter builders use as one NameFilter.
        /// </summary>
        public void AddtoASExclude(string asExclude)
        {
            m_sASExclude.Add(asExclude);
            m_sASExcludeList += (m_sASExcludeList == string.Empty) ? asExclude : "|" + asExclude;
        }

        /// <summary>
        /// Adds an include name pattern. Only GetFilters uses the joined string, as a positive
        /// NameFilter, so it narrows folder scans but not single files.
        /// </summary>
        public void AddtoASInclude(string asInclude)
        {
            m_sASInclude.Add(asInclude);
            m_sASIncludeList += (m_sASIncludeList == string.Empty) ? asInclude : "|" + asInclude;
        }
        #region API calls

        [System.Runtime.InteropServices.DllImport("Stamin32.DLL", EntryPoint = "DxCRC16CStr")]
        public static extern long DxCRC16CStr(string Lin);

        //  Lin As Const Fullname Of Any Ascii String
        [System.Runtime.InteropServices.DllImport("Stamin32.DLL", EntryPoint = "DxHexStr")]
        public static extern string DxHexStr(long valu, long Flags);

        #endregion
        #region Backup

        public int FileSelection
        {
            set { FileSelectionMethod = value; }
            get { return FileSelectionMethod; }
        }

        /// <summary>
        /// Runs the selection pass. It copies the log settings, starts the compression timer and
        /// opens the database helper, then scans each include folder and each include file. Every
        /// candidate is checked against the exclusion leaves and FileSelectionMet (single files
        /// also against the filters), and the survivors are catalogued. Compression starts only
        /// once the finally block clears bProcessing.
        /// </summary>
        public void ProcessSelections()
        {
            // clsLog is static, so these settings apply to every log line from this point on,
            // including lines written from compression threads.
            clsLog.intLogLevel = intLogLevel;
            clsLog.strBackupLog = strBackupLog;
            clsLog.strSessionLog = strSessionLog;
            clsLog.strVersion = strVersion;
            int ph = 0;
            bProcessing = true;
            DiskFolder currFolder;
            string current_exclusionlist = string.Empty;
            arrCompItems = new ArrayList();
 
            clsLog.WriteLog("Prep Threads: " + numThreads, 2, BACKUP_LOG);
            // Created before scanning, but its handler does nothing while bProcessing is true; it
            // fires every 500 ms on a pool thread.
            compTimer = new System.Timers.Timer(500);
            // Hook up the Elapsed event for the timer. 
            compTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCompTimedEvent);
            compTimer.Enabled = true;
            // Must come before the scan: it builds dbMod from the current properties and loads
            // globalfilters, and FileSelectionMet and AppendCatalog use both.
            InitializeDB();

            // Forwards the library's per-item, per-folder and error notifications during GetFiles
            // to this class's public events. Over-long paths are ignored rather than stopping the
            // scan.
            FileSystemEvents fileEvents = new FileSystemEvents();
            fileEvents.ItemProgression += new ItemProgressionEventHandler(fileEvents_ItemProgression);
            fileEvents.ItemException += new ItemExceptionEventHandler(fileEvents_ItemException);
            fileEvents.ScanningFolder += new ScanningFolderEventHandler(fileEvents_ScanningFolder);
            fileEvents.ByteProgression += new ByteProgressionEventHandler(fileEvents_ByteProgression);
            fileEvents.PathException += new PathExceptionEventHandler(fileEvents_PathException);
            // ph records how far a step got; it is included in the log line when an exception is
            // caught.
            ph = 1;

            foreach (string currObj in m_sFinalInclude)
            {
                // Checked once per include folder and once per file. It closes both database paths
                // and returns without clearing bProcessing; the timer then stops on its next tick
                // if it is still running.
                if (bCanceled)
                {
                    CloseDB();
                    oleDB.Close();
                    return;
                }
                // Leaf names of the excluded paths under this folder, each with a trailing *, such
                // as Temp*|Logs*. They feed both the library filter and the exact-name check
                // below.
                current_exclusionlist = getCurrentExcludeList(currObj, m_sFinalExclude);
                Filter[] filters = GetFilters(current_exclusionlist);
                ph = 2;
                try
                {
                    
                    currFolder = new DiskFolder(currObj);
                    ph = 3;
                    // A GetFilters failure yields null, which is passed on here as is;
                    // m_bIncludeSubFolder decides whether subfolders are walked.
                    absFiles = currFolder.GetFiles(fileEvents, currFolder, m_bIncludeSubFolder, filters);
                    clsLog.WriteLog("Count : " + absFiles.Length, 0, SESSION_LOG);
                    ph = 4;
                    foreach (AbstractFile currItem in absFiles)
                    {
                        if (bCanceled)
                        {
                            compTimer.Enabled = false;
                            CloseDB();
                            oleDB.Close();
                            return;
                        }
                        ph = 5;
                        int intCount = 0;
                        // Splitting on both '*' and '|' turns Temp*|Logs* into Temp and Logs; an
                        // item whose name equals one of them exactly is skipped.
                        string[] segments = current_exclusionlist.Split("*|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (string curr in segments)
                        {
                            try
                            {
                                if (curr == currItem.Name)
                                {
                                    intCount++;
                                }
                            }
                            catch (System.FormatException fex)
                            {
                                clsLog.WriteLog("(ProcessSelections) Phase:" + ph + fex.Message, 0, SESSION_LOG);
                            }
                        }

                        if (intCount == 0)
                        {
                            // FileSelectionMet must run right before AppendCatalog for the same
                            // file, because it leaves the patch fields that AppendCatalog writes
                            // into the catalog.
                            if (FileSelectionMet(currItem.HostedFullName))
                            {
                                onFileInfo.Invoke(currItem.Name, currItem.HostedFullName, currItem.LastWriteDateTime.ToString(), currItem.LastAccessDateTime.ToString(), currItem.CreationDateTime.ToString(), currItem.Size.ToString());
                                AppendCatalog(currItem.Name, currItem.HostedFullName, currItem.LastWriteDateTime, currItem.LastAccessDateTime, currItem.CreationDateTime, currItem.Size);
                            }
                        }
                    }
                }
                catch (System.Exception ec)
                {
                    // An exception anywhere in a folder's loop, including one from a missing FInfo
                    // handler, ends that folder and moves on to the next include folder.
                    clsLog.WriteLog("(ProcessSelections) Phase:" + ph + ec.Message, 0, SESSION_LOG);
                }
            }



            // The try wraps the whole file loop, so one failing file ends processing of the
            // remaining include files.
            try
            {
                ph = 6;
                foreach (string currObj in m_sFinalIncludeFiles)
                {
                    // current_exclusionlist still holds the value from the last include folder, or
                    // is empty when there were no folders. Each filter built here describes files
                    // to reject.
                    Filter[] filters = GetFileFilters(current_exclusionlist);
                    if (bCanceled)
                    {
                        compTimer.Enabled = false;
                        CloseDB();
                        return;
                    }
                    DiskFile currFile;
                    currFile = new DiskFile(currObj);
                    int intCount = 0;
                    string[] segments = current_exclusionlist.Split("*|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (string curr in segments)
                    {
                        try
                        {
                            if (curr == currFile.Name)
                            {
                                intCount++;
                            }
                        }
                        catch (System.FormatException fex)
                        {
                            clsLog.WriteLog("(ProcessSelections) Phase:" + ph + fex.Message, 0, SESSION_LOG);
                        }
                    }

                    if (intCount == 0)
                    {
                        // Single files get the library filter check here, because no folder walk
                        // applies the filters to them.
                        if (isFileApplicable(currObj, filters))
                        {
                            if (FileSelectionMet(currFile.HostedFullName))
                            {
                                onFileInfo.Invoke(currFile.Name, currFile.HostedFullName, currFile.LastWriteDateTime.ToString(), currFile.LastAccessDateTime.ToString(), currFile.CreationDateTime.ToString(), currFile.Size.ToString());
                                AppendCatalog(currFile.Name, currFile.HostedFullName, currFile.LastWriteDateTime, currFile.LastAccessDateTime, currFile.CreationDateTime, currFile.Size);
                            }
                        }
                    }
                }

            }
            catch (System.Exception ec)
            {
                clsLog.WriteLog("(ProcessSelections) Phase:" + ph + ec.Message, 0, SESSION_LOG);
            }
            finally
            {
                // Clearing bProcessing lets the timer start compression on its next tick and lets
                // the end-of-run checks in EncFinished and EncError fire.
                bProcessing = false;
                if (oleDB.State == System.Data.ConnectionState.Open)
                {
                    oleDB.Close();
                }

            }
        }

        /// <summary>
        /// Matches one file against the reject-style filters from GetFileFilters. Only a
        /// FilterResult.Exclude result rejects it, and any exception also returns false.
        /// </summary>
        private bool isFileApplicable(string filename, Filter[] filters)
        {
            bool bRes = false;

            try
            {
                FileSystemItem currfile = new DiskFile(filename);
                Xceed.FileSystem.FilterResult res = Filter.IsItemMatchingOne(currfile, FilterScope.Files, filters);

                if (FilterResult.Exclude == res)
                {
                    clsLog.WriteLog("File Excluded due to filters. Filename: " + filename, 2, BACKUP_LOG);
                    bRes = false;
                }
                else
                {
                    bRes = true;
                }
                return bRes;
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("Exception in isFileApplicable(), Err: " + excp.Message, 0, SESSION_LOG);
                return false;
            }
        }
        /// <summary>
        /// Derives the compression thread cap from the TPC registry value times the processor
        /// count. As side effects, it reads EnableVSS and the plugin's 64Bit flag and refreshes
        /// LocalDrives. Any exception, including one from a missing settings key, returns 3 and
        /// leaves the later settings unread.
        /// </summary>
        private int GetNumThreads()
        {
            int intTPC = 0;
            try
            {
                int nProcessor = Environment.ProcessorCount;
                int intThreads;
                RegistryKey hKLMSub = null;
                // Opened for writing. The native view is tried first, then the Wow6432Node path
                // that 32-bit installs use on 64-bit Windows; a refused open throws into the
                // catch.
                hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", true);
                if (hKLMSub == null)
                {
                    hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings", true);
                }
                if(hKLMSub != null)
                {
                    intTPC = Convert.ToInt32(hKLMSub.GetValue("TPC", 1));               
                }

                // TPC is capped at 5. For example, TPC 2 on 4 processors gives 8 threads, TPC 9 on
                // 4 gives 20, and TPC 0 falls back to one per processor; a settings key without
                // TPC reads as 1.
                if (intTPC != 0)
                {
                    if (intTPC > 5) intTPC = 5;
                    ThreadsPerCore = intTPC;

                    intThreads = ThreadsPerCore * nProcessor;
                }
                else
                {
                    ThreadsPerCore = 1;
                    intThreads = ThreadsPerCore * nProcessor;
                }

                // check if the vss is enabled
                bEnableVSS = Convert.ToBoolean(hKLMSub.GetValue("EnableVSS", "True"));
                
                hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server", true);

                if (hKLMSub == null)
                {
                    hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Plugins\Exchange Server", true);
                }
                if (hKLMSub != null)
                {
                    bool result = Convert.ToBoolean(hKLMSub.GetValue("64Bit", "False"));
                    // is64Bit becomes true if the plugin key's 64Bit value is "True" or the named
                    // agent service is running. Without the plugin key, it keeps its previous
                    // value.
                    if(result  || isServiceRunning("Exchange Backup Agent"))
                    {
                        is64Bit = true;
                    }
                    else
                    {
                        is64Bit = false;
                    }
                }

                LoadDrives();
                return intThreads;
            }
            catch (Exception)
            {
                return 3;
            }
        }

        /// <summary>
        /// Returns true only for a running service. ServiceController throws when reading the
        /// Status of a service that does not exist, and that, like any other error, gives false.
        /// </summary>
        public bool isServiceRunning(string servicename)
        {
            try
            {
                ServiceController service = new ServiceController(servicename);
                if(service.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                return false;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the first three characters with the fixed-drive roots, exactly and
        /// case-sensitively. So C:\data\a.txt matches C:\, while c:\data and a UNC path such as
        /// \\srv\share do not.
        /// </summary>
        public bool isFileLocal(string filepath)
        {
            string sDrive;

            try
            {
                sDrive = Strings.Left(filepath, 3);

                foreach(string currdrive in LocalDrives)
                {
                    if(sDrive == currdrive)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch(Exception excp)
            {
                clsLog.WriteLog("Exception in isFileLocal(), Err: " + excp.Message, 0, SESSION_LOG);
                return false;
            }
        }

        /// <summary>
        /// Collects the root names of fixed drives only, so removable, network and optical drives
        /// are not treated as local. The list is replaced before enumeration, so an error leaves it
        /// empty or partial.
        /// </summary>
        private void LoadDrives()
        {
            try
            {
                LocalDrives = new ArrayList();
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    if (d.DriveType == DriveType.Fixed)
                    {
                        LocalDrives.Add(d.Name);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
       
        /// <summary>
        /// Decides whether a scanned file is backed up. It rejects repeats and global-filter
        /// matches and accepts everything on full runs. Incremental and differential runs apply the
        /// change-detection method. Patch runs also choose between a new base and a patch and store
        /// the result in the shared patch fields. Any exception logs the phase and rejects the
        /// file.
        /// </summary>
        private bool FileSelectionMet(string filename)
        {
            int ph = 0;
            try
            {
                string strExcludeReason = "";
                bool bExclude = false;
                bool bInclude = false;

                // The path is recorded before any rule runs, so a second include entry reaching
                // the same file is rejected even if the first was rejected too; the Count test
                // gives the same result as ContainsKey alone.
                if(FileList.Count > 0){
                    if(!FileList.ContainsKey(filename))
                    {
                        lngCount++;
                        FileList.Add(filename, lngCount);
                    }else{
                        return false;
                    }
                }else{
                    lngCount++;
                    FileList.Add(filename, lngCount);
                }

                // A global-filter match rejects the file on every backup type, full included.
                if (CheckGlobalFilters(filename))
                {
                    bExclude = true;
                    strExcludeReason = "Excluded By Global Filter";
                    clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strExcludeReason, 2, BACKUP_LOG);
                    return false;
                }

                if (!bExclude)
                {
                    // Full runs return here, so no change detection runs and the patch fields are
                    // left as they were.
                    if (intschType == BACKUP_FULL)
                    {
                        return true;
                    }
                    
                    bInclude = false;

                    // Method 0: with FirstBackupOverride set, every file counts as changed;
                    // otherwise only files whose archive attribute is set. This class reads the
                    // attribute but never clears it.
                    if (FileSelectionMethod == 0)
                    {
                        if (FirstBackupOverride)
                        {
                            bInclude = true;
                        }
                        else
                        {
                            FileInfo currentfile = new FileInfo(filename);
                            if ((currentfile.Attributes & FileAttributes.Archive) == FileAttributes.Archive)
                            {
                                bInclude = true;
                            }
                            else
                            {
                                strExcludeReason = "Archive Bit Reset";
                                bInclude = false;
                            }
                        }
                    }

                    // Method 2: a file created after the cut-off counts as changed even if its
                    // last write is older, because either UTC time being later is enough.
                    if (FileSelectionMethod == 2)
                    {
                        FileInfo currentfile = new FileInfo(filename);
                        if (currentfile.LastWriteTimeUtc > m_fastpickdate || currentfile.CreationTimeUtc > m_fastpickdate)
                        {
                            bInclude = true;
                        }
                        else
                        {
                            bInclude = false;
                            strExcludeReason = "File Not Modified";
                        }

                    }
                    // Method 1: dbMod decides. A SkipReason of "ERROR" is logged with LastError at
                    // level 1 and leaves the exclusion reason empty; any other reason is carried
                    // into the exclusion log line.
                    if (FileSelectionMethod == 1)
                    {
                        bool modified = dbMod.IsFileModified(filename);
                        if (!modified)
                        {
                            if (dbMod.SkipReason == "ERROR")
                            {
                                clsLog.WriteLog("Exception encountered in IsFileModified() for file " + filename + ". Error: " + dbMod.LastError, 1, BACKUP_LOG);
                            }
                            else
                            {
                                strExcludeReason = dbMod.SkipReason;
                            }
                            bInclude = false;
                        }
                        else
                        {
                            //File changed
                            bInclude = true;
                        }
                    }
                    // Incremental and differential runs use the same rule here; unchanged files
                    // are logged with the reason and rejected.
                    if (intschType == BACKUP_DIFFERENTIAL || intschType == BACKUP_INCREMENTAL)
                    {
                        if (!bInclude)
                        {
                            bExclude = true;
                            clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strExcludeReason, 2, BACKUP_LOG);
                            return bInclude;
                        }
                        return bInclude;
                    }
                    // Patch runs look up the file's Patch row for this set. Plugin temp files and
                    // files without a row become new bases, while files with a row and a change go
                    // on to either a base or a patch.
                    if (intschType == BACKUP_PATCH)
                    {
                        ph = 1;
                        OleDbCommand currCmd = new OleDbCommand();
                        OleDbCommand patCmd = new OleDbCommand();
                        if (oleDB.State != System.Data.ConnectionState.Open)
                        {
                            InitiateConnection();
                        }
                        ph = 2;

                        currCmd.Connection = oleDB;

                        // OleDb binds '?' by position, so the name given to AddWithValue is only a
                        // label; the set ID is built into the text as a number.
                        string strSql = "SELECT CatalogID, BasePatchName, PatchCount FROM Patch WHERE FileName = ? AND SetNameID = " + lngSetID + " AND CatalogID>0;";

                        currCmd.CommandText = strSql;
                        currCmd.Parameters.AddWithValue("@FileName", filename);
                        OleDbDataReader currReader = currCmd.ExecuteReader();
                        ph = 3;

                        // A row exists and the file is not a plugin temp file. HasRows only
                        // reports that rows exist, so Read is still called before any field is
                        // used.
                        if (currReader != null && currReader.HasRows && !checkPluginExt(filename))
                        {
                            ph = 4;
                            if (bInclude)
                            {
                                ph = 5;
                                currReader.Read();
                                string sBasePatchName = currReader.GetString(currReader.GetOrdinal("BasePatchName"));
                                long lngPatchCount = currReader.GetInt32(currReader.GetOrdinal("PatchCount"));
                                long lngCatID = currReader.GetInt32(currReader.GetOrdinal("CatalogID"));
                                FileInfo basePatchFileInfo = new FileInfo(AppendBS(BitBackupRefPath) + sBasePatchName);
                                FileInfo openedFile = new FileInfo(filename);
                                currReader.Close();
                                ph = 6;

                                // A zero-length base for a non-empty file is replaced: the base
                                // file is deleted, its folder too if that leaves it empty, and a
                                // new base name is made. A 0-byte base for a 4 KB file, for
                                // example, leads here.
                                if (basePatchFileInfo.Exists)
                                {
                                    // This situation will happen when the previous backup was failed. 
                                    if (basePatchFileInfo.Length == 0 && (openedFile.Length != 0))
                                    {
                                        ph = 7;
                                        // Delete the base patch and create a new base patch
                                        DelFileAndFolder(AppendBS(BitBackupRefPath) + sBasePatchName);
                                        sBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                        intPatchType = 1;
                                        lngCatID = 0;
                                        strBasePatchName = sBasePatchName;
                                        return true;
                                    }
                                    ph = 8;
                                    // The base counts as usable only if its Catalog row, found by
                                    // the Patch row's CatalogID, has TrfResult 0; that row's
                                    // SubFolder then becomes the patch's folder.
                                    string strSQLCnt = "SELECT SubFolder FROM [Catalog] WHERE ID = " + lngCatID + " AND TrfResult = 0;";
                                    patCmd.Connection = oleDB;
                                    patCmd.CommandText = strSQLCnt;
                                    OleDbDataReader cntRdr = patCmd.ExecuteReader();
                                    if (cntRdr != null && cntRdr.HasRows)
                                    {
                                        // With NumOfPatches 5, a PatchCount of 3 yields a patch
                                        // that GenTargetFileName names with patch number 3, while
                                        // a PatchCount of 5 takes the next branch and starts a new
                                        // base.
                                        if (lngPatchCount < mlngNumOfPatches)
                                        {
                                            ph = 9;
                                            cntRdr.Read();
                                            strFullPFolder = cntRdr.GetString(cntRdr.GetOrdinal("SubFolder"));
                                            strTargetFile = GenTargetFileName(filename, lngPatchCount, strExtension, schFilesToProcess);
                                            strBasePatchName = sBasePatchName;
                                            intPatchType = 2;
                                            cntRdr.Close();
                                            return true;
                                        }
                                        else
                                        {
                                            // Threshold reached: the old base is deleted, a new
                                            // base takes its place, and the event is logged at
                                            // level 0.
                                            ph = 10;
                                            if (basePatchFileInfo.Exists)
                                            {
                                                DelFileAndFolder(AppendBS(BitBackupRefPath) + sBasePatchName);
                                            }
                                            sBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                            PatchType = 1;
                                            clsLog.WriteLog("Number of Patches has reached Threshold Number specified. File: " + filename, 0, BACKUP_LOG);
                                            strBasePatchName = sBasePatchName;
                                            cntRdr.Close();
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // No usable catalog row: the existing base file stays on
                                        // disk, but a new base name is generated and the folder is
                                        // set to "Full".
                                        ph = 11;
                                        sBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                        PatchType = 1;
                                        lngCatID = 0;
                                        strFullPFolder = "Full";
                                        strBasePatchName = sBasePatchName;
                                        cntRdr.Close();
                                        return true;
                                    }
                                }
                                else
                                {
                                    // The base file named in the Patch row is gone, so a new base
                                    // is started.
                                    ph = 12;
                                    sBasePatchName = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                                    PatchType = 1;
                                    lngCatID = 0;
                                    strBasePatchName = sBasePatchName;
                                    return true;
                                }
                            }
                            else
                            {
                                // A Patch row exists but the change check said unchanged, so the
                                // file is rejected.
                                bExclude = true;
                                clsLog.WriteLog("FILE EXCLUDED: " + filename + " Reason: " + strExcludeReason, 2, BACKUP_LOG);
                                currReader.Close();
                                return bInclude;
                            }
                        }
                        else
                        {
                            // No Patch row, or a plugin temp file: the file always becomes a new
                            // base, whatever the change check returned, so files seen for the
                            // first time are always included on patch runs.
                            ph = 13;
                            currReader.Close();
                            // The base name uses schFilesToProcess before AppendCatalog raises it,
                            // so with 4 files already catalogued the base carries 0000004 while
                            // the store name gets 0000005.
                            filename = GenBaseFileName(filename, strExtension, schFilesToProcess, false);
                            PatchType = 1;
                            strBasePatchName = filename;
                            return true;
                        }
                    }
                }
                // Reached for schedule types other than the four constants; it returns the
                // change-check result.
                return bInclude;
            }
            catch (Exception excp)
            {
                clsLog.WriteLog("Exception encountered in FileSelectionMet(), Message: " + excp.Message + " (Phase: " + ph + ") File:" + filename, 0, BACKUP_LOG);
                return false;
            }
        }

        /// <summary>
        /// True only for a path that is strictly longer than TempPath, starts with it (compared
        /// case-insensitively) and has one of the listed lower-case plugin extensions. X.RBAD under
        /// TempPath returns false because the extension test is case-sensitive.
        /// </summary>
        public bool checkPluginExt(string filename)
        {
            bool bRes = false;

            if (Strings.Len(filename) > Strings.Len(TempPath))
            {
                string temp_path = Strings.Mid(filename, 1, Strings.Len(TempPath));

                if (Strings.LCase(temp_path) == Strings.LCase(TempPath))
                {
                    string ext_name = FileExtensionOnly(filename);

                    bRes = ext_name == "rbsss" || ext_name == "rbad" || ext_name == "rbexag" || ext_name == "rbsp" || ext_name == "rbexvss" || ext_name == "rbadvss" || ext_name == "rbsql";
                }

            }

            return bRes;
        }

        /// <summary>
        /// Maps a plugin extension to the plugin name used by getDependentFolder and by the plugin
        /// letter in store names. Unknown extensions give "", which StoreNameCreate turns into N.
        /// </summary>
        public string getPluginFromExt(string filename)
        {
            string strPlugName = "";
            string strExtName = FileExtensionOnly(filename);
            switch (strExtName)
            {
                case "rbsss":
                    strPlugName = "System State";
                    break;
                case "rbad":
                    strPlugName = "Active Directory";
                    break;
                case "rbsql":
                    strPlugName = "SQL Server";
                    break;
                case "rbexag":
                    strPlugName = "Exchange Server";
                    break;
                case "rbsp":
                    strPlugName = "SharePoint";
                    break;
                case "rbexvss":
                    strPlugName = "Exchange Server-Database Level";
                    break;
                case "rbadvss":
                    strPlugName = "Active Directory(VSS)";
                    break;
                default:
                    strPlugName = "";
                    break;
            }
            return strPlugName; 
        }

        /// <summary>
        /// Returns the plugin item name, which is the file name without folder and last extension:
        /// D:\Temp\box1.rbexag gives box1. The extension rbsql is not in this list, so it gives "".
        /// </summary>
        public string getPluginItemName(string sfilename)
        {
            string sExt;
            string strRet = "";

            sExt = FileExtensionOnly(sfilename);
            if (sExt == "rbsss" || sExt == "rbad" || sExt == "rbexag" || sExt == "rbsp" || sExt == "rbexvss" || sExt == "rbadvss")
            {
                strRet = OnlyFileName(FileNameOnly(sfilename));
            }
            return strRet;
            
        }
        /// <summary>
        /// Returns true when any global filter matches, testing patterns in list order with the
        /// first match winning. Each pattern is tried in turn as a name wildcard, a special folder,
        /// a folder-segment rule wrapped in '?' and, if not wrapped in '?', also as a plain path
        /// substring. An exception stops the checks and returns false, so the file is not excluded.
        /// </summary>
        private bool CheckGlobalFilters(string filename)
        {
            bool bRes = false;
            try
            {
                foreach (string currobj in globalfilters)
                {
                    // *abc* with no dot after the first star matches when abc occurs anywhere in
                    // the file name, ignoring case, so *cache* matches mycache.db.
                    if (Strings.Left(currobj, 1) == "*" && Strings.Right(currobj, 1) == "*" && Strings.Mid(currobj, 2, 1) != ".")
                    {
                        string sfilter = Strings.Mid(currobj, 2, currobj.Length - 2);
                        if (Strings.InStr(Strings.LCase(FileNameOnly(filename)), Strings.LCase(sfilter), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                        {
                            bRes = true;
                            return bRes;
                        }

                    }
                    // For *.tm*, the text between *. and the last star is searched in the
                    // extension including its dot, so tm matches .tmp and .html.
                    if (Strings.Left(currobj, 1) == "*" && Strings.Right(currobj, 1) == "*" && Strings.Mid(currobj, 2, 1) == ".")
                    {
                        string sExtFilter = Strings.Mid(currobj, 3, currobj.Length - 3);
                        if (Strings.InStr(Strings.LCase(FileExtOnly(filename)), Strings.LCase(sExtFilter), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                        {
                            bRes = true;
                            return bRes;
                        }
                    }
                    // *.log matches when the extension without its dot equals log, ignoring case.
                    if (Strings.Left(currobj, 2) == "*.")
                    {
                        string sExtension = Strings.Mid(currobj, 3, currobj.Length - 2);
                        if (Strings.LCase(FileExtensionOnly(filename)) == Strings.LCase(sExtension))
                        {
                            bRes = true;
                            return bRes;
                        }
                    }
                    // *xyz matches when the file name ends with xyz, ignoring case; *.log also
                    // reaches this test, as .log.
                    if (Strings.Left(currobj, 1) == "*")
                    {
                        string sFilter = Strings.Mid(currobj, 2, currobj.Length - 1);
                        if (Strings.LCase(Strings.Right(FileNameOnly(filename), sFilter.Length)) == Strings.LCase(sFilter))
                        {
                            bRes = true;
                            return bRes;
                        }
                    }
                    // xyz* matches when the file name starts with xyz, ignoring case.
                    if (Strings.Right(currobj, 1) == "*")
                    {
                        string sFilter = Strings.Left(currobj, currobj.Length - 1);
                        if (Strings.LCase(Strings.Left(FileNameOnly(filename), sFilter.Length)) == Strings.LCase(sFilter))
                        {
                            bRes = true;
                            return bRes;
                        }
                    }
                    // For %Temporary%, the inner name is looked up by GetSpecialFolderPath and
                    // matches when that folder path occurs anywhere in the full path; unknown
                    // names give "" and never match.
                    if (Strings.Left(currobj, 1) == "%")
                    {
                        string strFilter = Strings.Mid(currobj, 2, currobj.Length - 2);
                        string strFolderPath = GetSpecialFolderPath(strFilter);
                        if (strFolderPath != "" && Strings.InStr(Strings.LCase(filename), Strings.LCase(strFolderPath), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                        {
                            bRes = true;
                            return bRes;
                        }

                    }
                    // Patterns wrapped in '?' match folder names of the file's directory rather
                    // than the file name; the inner text chooses which form below applies.
                    if (Strings.Left(currobj, 1) == "?" && Strings.Right(currobj, 1) == "?")
                    {
                        string strFilearr = Strings.Mid(currobj, 2, currobj.Length - 2);
                        if (Strings.InStr(strFilearr, "*", Microsoft.VisualBasic.CompareMethod.Text) == 0)
                        {
                            // Inner text without '*': if it contains a backslash, ?Data\Old?
                            // matches when data\old occurs in the full path; if not, ?Old? matches
                            // when any folder segment equals Old, ignoring case.
                            if (Strings.InStr(strFilearr, "\\", Microsoft.VisualBasic.CompareMethod.Text) > 0)
                            {
                                string strFilter = Strings.Mid(currobj, 2, currobj.Length - 2);
                                if (Strings.InStr(Strings.LCase(filename), Strings.LCase(strFilter), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                                {
                                    bRes = true;
                                    return bRes;
                                }
                            }
                            else
                            {
                                string strFilter = Strings.Mid(currobj, 2, currobj.Length - 2);
                                FileInfo currPath = new FileInfo(filename);
                                string currDir = currPath.DirectoryName;
                                string[] segCur = Strings.Split(currDir, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                                foreach (string sCur in segCur)
                                {
                                    if (Strings.LCase(sCur) == Strings.LCase(strFilter))
                                    {
                                        bRes = true;
                                        return bRes;

                                    }
                                }
                            }
                        }
                        // ?abc*? matches a folder segment that starts with abc.
                        if (Strings.Left(strFilearr, 1) != "*" && Strings.Right(strFilearr, 1) == "*")
                        {
                            string strFilter = Strings.Mid(currobj, 2, currobj.Length - 3);
                            FileInfo currPath = new FileInfo(filename);
                            string currDir = currPath.DirectoryName;
                            string[] segCur = Strings.Split(currDir, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                            foreach (string sCur in segCur)
                            {
                                if (Strings.LCase(Strings.Left(sCur, strFilter.Length)) == Strings.LCase(strFilter))
                                {
                                    bRes = true;
                                    return bRes;

                                }
                            }
                        }
                        // ?*abc*? matches a folder segment that contains abc; the inner text is
                        // taken from the third character with length len - 4.
                        if (Strings.Left(strFilearr, 1) == "*" && Strings.Right(strFilearr, 1) == "*")
                        {
                            string strFilter = Strings.Mid(currobj, 3, currobj.Length - 4);
                            FileInfo currPath = new FileInfo(filename);
                            string currDir = currPath.DirectoryName;
                            string[] segCur = Strings.Split(currDir, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);

                            foreach (string sCur in segCur)
                            {
                                if (Strings.InStr(Strings.LCase(sCur), Strings.LCase(strFilter), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                                {
                                    bRes = true;
                                    return bRes;

                                }
                            }

                        }
                        // ?*abc? matches a folder segment that ends with abc.
                        if (Strings.Left(strFilearr, 1) == "*" && Strings.Right(strFilearr, 1) != "*")
                        {
                            string strFilter = Strings.Mid(currobj, 3, currobj.Length - 3);
                            FileInfo currPath = new FileInfo(filename);
                            string currDir = currPath.DirectoryName;
                            string[] segCur = Strings.Split(currDir, "\\", -1, Microsoft.VisualBasic.CompareMethod.Text);
                            foreach (string sCur in segCur)
                            {
                                if (Strings.LCase(Strings.Right(sCur, strFilter.Length)) == Strings.LCase(strFilter))
                                {
                                    bRes = true;
                                    return bRes;

                                }
                            }
                        }
                    }
                    else
                    {
                        // A pattern not wrapped in '?' is lastly tried as a plain,
                        // case-insensitive substring of the full path.
                        if (Strings.InStr(Strings.LCase(filename), Strings.LCase(currobj), Microsoft.VisualBasic.CompareMethod.Text) > 0)
                        {
                            bRes = true;
                            return bRes;
                        }
                    }
                }
            }
            catch (System.Exception fex)
            {
                clsLog.WriteLog("(CheckGlobalFilters() - excepion: " + fex.Message, 0, BACKUP_LOG);
                return false;
            }
            return bRes;
        }

        /// <summary>
        /// Resolves the special-folder names used in %...% global filters. Names are matched
        /// case-sensitively, Windows and Winnt both give the windir variable, and unknown names or
        /// errors give "".
        /// </summary>
        private string GetSpecialFolderPath(string sfilter)
        {
            try
            {
                switch (sfilter)
                {
                    case "Windows":
                        return Environment.GetEnvironmentVariable("windir");

                    case "Winnt":
                        return Environment.GetEnvironmentVariable("windir");

                    case "System":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System);

                    case "Temporary":
                        return Microsoft.VisualBasic.FileIO.SpecialDirectories.Temp;

                    case "Temporary Internet Files":
                        return Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);

                    case "Cookies":
                        return Environment.GetFolderPath(Environment.SpecialFolder.Cookies);

                    case "History":
                        return Environment.GetFolderPath(Environment.SpecialFolder.History);

                    case "Application Data":
                        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                    default:
                        return "";
                }
            }
            catch (System.Exception)
            {
                return "";
            }
        }
        private string FileNameOnly(string fname)
        {
            try
            {
                FileInfo fi = new FileInfo(fname);
                return fi.Name;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Removes the last extension by scanning back for a dot down to the second character, so
        /// a.b.c gives a.b, readme is unchanged, and .profile keeps its leading dot.
        /// </summary>
        private string OnlyFileName(string fname)
        {
            try
            {
                string Str = fname;
                for (int i = Strings.Len(fname); i > 1; i--)
                {
                    if (Strings.Mid(fname, i, 1) == ".")
                    {
                        Str = Strings.Left(fname, i - 1);
                        break;
                    }
                }
                return Str;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the folder with a trailing backslash, so C:\a\b.txt gives C:\a\; an invalid path
        /// gives "".
        /// </summary>
        private string GetFilePath(string strIn)
        {
            try
            {
                string strResult;
                FileInfo fi = new FileInfo(strIn);
                strResult = AppendBS(fi.DirectoryName);
                return strResult;
            }
            catch (Exception)
            {
                return "";
            }

        }
        /// <summary>
        /// Returns the extension with its dot, such as .tmp; FileExtensionOnly below gives it
        /// without the dot.
        /// </summary>
        private string FileExtOnly(string fname)
        {
           try
            {
                FileInfo fi = new FileInfo(fname);
                return fi.Extension;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the last extension without its dot: x.tar.gz gives gz, and a name without an
        /// extension gives "".
        /// </summary>
        private string FileExtensionOnly(string fname)
        {
            try
            {
                FileInfo fi = new FileInfo(fname);
                return Strings.Mid(fi.Extension, 2);
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion
        #region Compression 

        /// <summary>
        /// Drives compression every 500 ms. Once scanning is over and the run is not canceled, it
        /// closes the selection-time database handle and calls BCCompress while the batch window is
        /// open. BCCompress starts at most one thread per call, so at most two files a second begin
        /// compressing. On cancel, the handler closes the database and stops the timer.
        /// </summary>
        private void OnCompTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!bCanceled)
                {
                    if (!bProcessing)
                    {
                        if (bDBOpen)
                        {
                            CloseDB();
                        }

                        // The batch is open while fewer than QueueLimit files have been
                        // transferred and mcPrepSet has loaded no more than the selected count;
                        // BatchFilesProcessed must also be below the limit.
                        if (mlngBatchFilesTransfered < mlngQueueLimit && mcPrepSet.LoadedCount <= mlngFilesSelected)
                        {
                            clsLog.WriteLog("[DEBUG] mlngBatchFilesTransfered = " + mlngBatchFilesTransfered, 3, BACKUP_LOG);
                            clsLog.WriteLog("[DEBUG] mlngQueueLimit = " + mlngQueueLimit, 3, BACKUP_LOG);
                            clsLog.WriteLog("[DEBUG] mcPrepSet.BatchFilesProcessed = " + mcPrepSet.BatchFilesProcessed, 3, BACKUP_LOG);
                            if (mcPrepSet.BatchFilesProcessed < mlngQueueLimit)
                            {
                                BCCompress();
                            }
                        }
                    }
                }
                else
                {
                    CloseDB();
                    compTimer.Enabled = false;
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("(BCCompress Timer)" + excp.Message, 0, BACKUP_LOG);
            }
        }

        /// <summary>
        /// Under lockthis, walks the queue from the start and deletes renamed shadow copies of
        /// finished items. It starts one background CompressFiles thread for the first item that is
        /// not in progress, not complete and, if it needs a shadow copy, already has one. It then
        /// checks whether the shadow-copy pass should run, and returns false only on exception or
        /// cancel.
        /// </summary>
        private bool BCCompress()
        {
            int intblkCount;

            try
            {
                if (arrCompItems.Count > 0)
                {
                    // Starts are allowed while currThreadCount is at or below numThreads; once the
                    // shadow-copy backup has finished, they are allowed without that check.
                    if (currThreadCount <= numThreads || mcPrepSet.VssOpenFileBackupFinished)
                    {
                        lock(lockthis)
                        {
                            for (intblkCount = 0; intblkCount < arrCompItems.Count; intblkCount++)
                            {
                                {
                                    if (bCanceled)
                                    {
                                        CloseDB();
                                        return false;
                                    }

                                    cFile currItem = (cFile)arrCompItems[intblkCount];

                                    // CompressionCompleted is set by EncFinished and
                                    // VssBackupFinished by ZipFinished, so the renamed copy is
                                    // deleted only after both. A failed delete is logged at debug
                                    // level and tried again on the next pass.
                                    if (currItem.CompressionCompleted && currItem.VssBackupRequired && currItem.VssBackupFinished)
                                    {
                                        try
                                        {
                                            if (File.Exists(currItem.VssOriginalFilename))
                                            {
                                                File.Delete(currItem.VssOriginalFilename);
                                            }
                                        }
                                        catch (System.Exception excp)
                                        {
                                            clsLog.WriteLog("[DEBUG] Error in vss file deletion, excp: " + excp.Message, 3, BACKUP_LOG);
                                        }
                                    }

                                    // If mcPrepSet already holds QueueLimit loaded files, the scan
                                    // stops without starting anything.
                                    if (!currItem.InProgress && !currItem.CompressComplete)
                                    {
                                        if (!currItem.VssBackupRequired || currItem.VssBackupFinished)
                                        {
                                            clsLog.WriteLog("[DEBUG] Loaded count = " + mcPrepSet.LoadedCount + " QueueLimit: " + mlngQueueLimit, 3, BACKUP_LOG);
                                            if (mcPrepSet.LoadedCount >= mlngQueueLimit)
                                            {
                                                break;
                                            }
                                            currItem.InProgress = true;
                                            currItem.CompressionCompleted = false;
                                            // currItem is declared inside the loop, so the lambda
                                            // captures this item; InProgress is set first so that
                                            // the next tick does not pick it again.
                                            compThread = new System.Threading.Thread(() => CompressFiles(currItem));
                                            compThread.IsBackground = true;
                                            compThread.Start();
                                            currThreadCount++;
                                            mcPrepSet.IncrementFilesLoaded();
                                            break;
                                        }
                                    }
                                }
                            }
                        }                        
                    }
                }

                // Starts or polls the shadow-copy pass once scanning is over, some files need it,
                // not all of those are done or failed, and every other file is settled. With 10
                // selected, 7 prepared, 1 failed and 2 needing VSS, for example, 7 + 1 + 2 = 10
                // meets the count.
                if (!bProcessing && mcPrepSet.VssRequiredFileCount > 0 && (mcPrepSet.VssFileCopyDoneCount + mcPrepSet.VssFileCopyErrorCount) < mcPrepSet.VssRequiredFileCount && mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared + mcPrepSet.VssRequiredFileCount >= mlngFilesSelected)
                {
                    if (is64Bit)
                    {
                        BCVssOpenFilesProcess64();
                    }
                    else
                    {
                        BCVssOpenFilesProcess();
                    }
                }
                return true;

            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("(BCCompress)" + excp.Message, 0, BACKUP_LOG);
                return false;
            }
        }

        /// <summary>
        /// Runs on its own background thread. It builds a compressor for one item, wires the
        /// compressor's callbacks to this class, and compresses into TempPath under the store name.
        /// Counters and currThreadCount are updated by the callbacks rather than here, except in
        /// the catch.
        /// </summary>
        private void CompressFiles(cFile CompItem)
        {
            try
            {
                xzip czip = new xzip();
                czip.zipprogressevent += new xzip.ZipProgess(ZipProgressEvent);
                czip.zipfileexception += new xzip.ZipFileException(ZipFileException);
                czip.zipfinished += new xzip.ZipComplete(ZipFinished);
                czip.encComplete += new xzip.EncryptComplete(EncFinished);
                czip.encProgress += new xzip.EncryptInProgess(EncInProgress);
                czip.encError += new xzip.EncryptError(EncError);
                if (!CompItem.VssBackupRequired)
                {
                    czip.Source = CompItem.OriginalName;
                }
                else
                {
                    // The item's shadow copy is renamed from its index-prefixed name to the plain
                    // file name in the VSS folder, so the compressor reads it under the original
                    // name. If that name is still taken, the move throws and the catch retries
                    // later.
                    File.Move(CompItem.VssBackupFile, CompItem.VssOriginalFilename);
                    czip.Source = CompItem.VssOriginalFilename;
                }
                czip.FileCount = CompItem.FileCount;

                // AppendBS throws on a null TempPath, which lands in the catch below as a
                // compression failure.
                czip.Destination = AppendBS(TempPath) + CompItem.CompressedName;
                czip.CompPassword = mUnsecurekey;
                czip.StrHexKey = strHexKey;
                czip.TempPathLocation = TempPathLocation;
                czip.intCompressionLevel = 1;
                czip.EncryptBytes = CompItem.OriginalSize;
                czip.EncryptMethod = intEncryptMethod;
                czip.PreservePath = true;
                czip.BackupLog = strBackupLog;
                // Patch items carry the extension folder and store name as the archive comment;
                // other items get an empty comment.
                if (CompItem.PatchType == 2)
                {
                    czip.Comment = AppendBS(strExtension) + CompItem.CompressedName;
                }
                else
                {
                    czip.Comment = "";
                }

                czip.ProcessZip();
            }
            catch (System.Exception excp)
            {

                // The rename target still exists: the item is marked as not in progress, its
                // loaded count and thread slot are released, and a later BCCompress call tries it
                // again.
                if (excp.Message.Contains("Cannot create a file when that file already exists"))
                {
                    clsLog.WriteLog("Retrying compression of Open File: " + CompItem.OriginalName,2,BACKUP_LOG);
                    CompItem.InProgress = false;
                    mcPrepSet.DecrementFilesLoaded();
                    lock (lockthis)
                    {
                        if (currThreadCount > 0)
                            currThreadCount--;
                    }
                }
                else
                {
                    clsLog.WriteLog("Exception during compression. " + excp.Message + " File:" + CompItem.OriginalName, 0, BACKUP_LOG);
                    // Other errors mark the item complete so that it is not picked again; only
                    // items that never needed a shadow copy are counted as not prepared and
                    // reported.
                    if (!CompItem.VssBackupRequired && !CompItem.VssBackupFinished)
                    {
                        clsLog.WriteLog("[DEBUG] Not an open file, so increment files not prepared.", 3, BACKUP_LOG);
                        mcPrepSet.IncrementFilesNotPrepared();
                        onCompressException(CompItem.OriginalName, CompItem.CompressedName, CompItem.ModDate.ToString(), excp.Message);
                    }
                    CompItem.CompressComplete = true;
                }

            }
        }

        private void ZipProgressEvent(string fname, long processedbytes, long totalbytes)
        {
            onCompressProgress(fname, Convert.ToString(processedbytes), Convert.ToString(totalbytes));
        }

        /// <summary>
        /// Compressor callback for a failed item. An item that could not be opened for reading on a
        /// local drive with VSS enabled is prepared for the shadow-copy pass; other failures are
        /// counted as not prepared and reported. Each handled case releases one thread slot.
        /// </summary>
        private void ZipFileException(string fname, string compname, DateTime moddate, string ExcepMessage, long fcount)
        {
            try
            {
                // fcount is the item's FileCount, so count 5 maps to arrCompItems[4]. Setting
                // CompressComplete stops BCCompress from starting the item again.
                cFile currItem = (cFile)arrCompItems[Convert.ToInt32(fcount) - 1];
                currItem.CompressComplete = true;

                // The compressor's message is matched in lower case, and this is how a locked file
                // is recognised.
                if (ExcepMessage.ToLower().Contains("could not be opened for reading"))
                {

                    if (isFileLocal(fname) && bEnableVSS)
                    {
                        try
                        {
                            // The file already went through a shadow copy and still failed, so it
                            // is reported as error 503 instead of being queued again.
                            if (File.Exists(currItem.VssBackupFile) && currItem.VssBackupFinished)
                            {
                                clsLog.WriteLog("(503) File cannot be accessed. Filename: " + fname, 0, BACKUP_LOG);
                                mcPrepSet.IncrementFilesNotPrepared();
                                onCompressException(fname, compname, moddate.ToString(), "(503) File cannot be accessed. Filename: " + fname);
                                lock (lockthis)
                                {
                                    if (currThreadCount > 0)
                                        currThreadCount--;
                                }
                                return;
                            }
                            // Leftovers named after the store name in the VSS folder are removed,
                            // with attributes cleared before a second try; errors here are
                            // ignored.
                            if (File.Exists(AppendBS(VssTempFolder) + currItem.CompressedName))
                            {
                                File.Delete(AppendBS(VssTempFolder) + currItem.CompressedName);
                                if (File.Exists(AppendBS(VssTempFolder) + currItem.CompressedName))
                                {
                                    File.SetAttributes(AppendBS(VssTempFolder) + currItem.CompressedName, FileAttributes.Normal);
                                    File.Delete(AppendBS(VssTempFolder) + currItem.CompressedName);
                                }
                            }
                        }
                        catch (System.Exception)
                        {

                        }
                        // Resets the item for the shadow-copy pass: it is marked as needing VSS
                        // and not yet copied, its loaded slot is freed, and it gets both VSS
                        // paths.
                        currItem.VssBackupRequired = true;
                        currItem.PrepFinished = false;
                        currItem.VssBackupFinished = false;
                        mcPrepSet.IncrementVssRequiredFileCount();
                        mcPrepSet.DecrementFilesLoaded();
                        currItem.ErrorNumber = 0;
                        currItem.ModDate = moddate;
                        currItem.VssOriginalFilename = AppendBS(VssTempFolder) + FileNameOnly(currItem.OriginalName);
                        // With VSSFileIndex 3 and C:\Data\a.pst, the snapshot copy is <VSS
                        // folder>\3a.pst and the rename target is <VSS folder>\a.pst, so the index
                        // prefix gives the copy a name different from the rename target.
                        currItem.VssBackupFile = AppendBS(VssTempFolder) + mcPrepSet.VSSFileIndex + FileNameOnly(currItem.OriginalName);
                        currItem.VssBackupFileIndex = mcPrepSet.VSSFileIndex;
                        clsLog.WriteLog("[Open File] File aded for VSS backup. Filename: " + currItem.OriginalName,1,BACKUP_LOG);
                        mcPrepSet.AddFileToVSSCollection(currItem);

                    }
                    else
                    {
                        // A locked file that is not on a local fixed drive, or any locked file
                        // while VSS is disabled, is counted as not prepared and reported as error
                        // 527.
                        mcPrepSet.IncrementFilesNotPrepared();
                        clsLog.WriteLog("(527) File in locked status and cannot be backed up. Filename: " + fname + " Reason: File not on local drive(s).", 0, BACKUP_LOG);
                        onCompressException(fname, compname, moddate.ToString(), "(527) File in locked status and cannot be backed up. Filename: " + fname + " Reason: File not on local drive(s).");
                    }
                }
                else
                {
                    mcPrepSet.IncrementFilesNotPrepared();
                    clsLog.WriteLog("Exception during compression. Filename: " + fname + " ExcpMessage: " + ExcepMessage, 0, BACKUP_LOG);
                    onCompressException(fname, compname, moddate.ToString(), ExcepMessage);
                }
                lock (lockthis)
                {
                    if (currThreadCount > 0)
                        currThreadCount--;
                }

            }
            catch (Exception e)
            {
                clsLog.WriteLog("Exception in ZipFileException. Excp: " + e.Message, 0, BACKUP_LOG);
                mcPrepSet.IncrementFilesNotPrepared();
                onCompressException(fname, compname, moddate.ToString(), e.Message);
            }
        }

        /// <summary>
        /// Raises completion and, for a shadow-copied item, marks the copy finished so BCCompress
        /// can delete it once EncFinished has also run. It changes neither counters nor the thread
        /// count; EncFinished does that.
        /// </summary>
        private void ZipFinished(string fname, long processedbytes, long totalbytes, long fcount)
        {
            try
            {
                clsLog.WriteLog("COMPRESSED: " + fname, 2, BACKUP_LOG);
                onCompressFinished(fname, Convert.ToString(processedbytes), Convert.ToString(totalbytes));
                cFile currItem = (cFile)arrCompItems[Convert.ToInt32(fcount) - 1];
                if (currItem.VssBackupRequired)
                {
                    currItem.VssBackupFinished = true;
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("Exception in ZipFinished. Excp: " + excp.Message, 0, BACKUP_LOG);
            }

        }

        /// <summary>
        /// Per-file success callback, run entirely under lockthis. It marks the item done, raises
        /// the prepared count and bytes, pushes the totals to dbMod, records the stored size in the
        /// catalog and raises encComplete. When scanning is over and every selected file is
        /// prepared or not prepared, it stops the timer and closes the database, then frees one
        /// thread slot.
        /// </summary>
        private void EncFinished(string filename, string storename, long size, long cbytes, DateTime moddate, long fcount)
        {
            int ph = 0;
            try
            {
                cFile currItem;
                bool bResult;
                lock (lockthis)
                {
                    currItem = (cFile)arrCompItems[Convert.ToInt32(fcount) - 1];
                    currItem.CompressionCompleted = true;
                    ph = 1;
                    //Increment counter
                    mcPrepSet.IncrementFilesPrepared();
                    // size is the original size, so TotalBytesPrepared sums source bytes; cbytes,
                    // the stored size, goes only to the catalog row.
                    mlngBytesPrepared = mlngBytesPrepared + size;
                    dbMod.FilesNotPrepared = mcPrepSet.FilesNotPrepared;
                    dbMod.FilesPrepared = mcPrepSet.FilesPrepared;
                    dbMod.TotalBytesPrepared = mlngBytesPrepared;
                    ph = 2;
                    if (intEncryptMethod == 0)
                    {
                        bResult = dbMod.UpdateCatalogPrepSize(storename, cbytes, 2, 0);
                    }
                    else
                    {
                        bResult = dbMod.UpdateCatalogPrepSize(storename, cbytes, intEncryptMethod, 0);
                    }
                    ph = 3;

                    clsLog.WriteLog("ENCRYPTED: " + filename, 2, BACKUP_LOG);
                    onEncComplete(filename, storename, Convert.ToString(size), Convert.ToString(cbytes), Convert.ToString(moddate), Convert.ToString(bResult));
                    ph = 4;
                    // For example, with 100 files selected, 97 prepared and 3 not prepared, 97 + 3
                    // >= 100 stops the timer for this run.
                    if (!bProcessing && (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected))
                    {
                        clsLog.WriteLog("All files prepared.", 0, BACKUP_LOG);
                        compTimer.Enabled = false;
                        if (bDBOpen)
                        {
                            CloseDB();
                        }
                    }
                    ph = 5;
                    if (currThreadCount > 0)
                        currThreadCount--;
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("Exception in EncFinished. Phase: " + ph + " Excp: " + excp.Message, 0, BACKUP_LOG);
            }
        }

        private void EncInProgress(string filename, string storename, long size)
        {
            onEncProgress(filename, Convert.ToString(size));
        }

        /// <summary>
        /// Encryption failure callback: counts the file as not prepared, raises encError, runs the
        /// same end-of-run check as EncFinished, and frees one thread slot under lockthis.
        /// </summary>
        private void EncError(string filename, string storename, string excpmessage, DateTime moddate)
        {
            try
            {
                clsLog.WriteLog("Exception during Encryption. Filename: " + filename + " ExcpMessage:" + excpmessage, 0, BACKUP_LOG);
                mcPrepSet.IncrementFilesNotPrepared();
                onEncError(filename, storename, moddate.ToString(), excpmessage);
                if (!bProcessing && (mcPrepSet.FilesNotPrepared + mcPrepSet.FilesPrepared >= mlngFilesSelected))
                {
                    clsLog.WriteLog("All files prepared.", 0, BACKUP_LOG);
                    compTimer.Enabled = false;
                    if (bDBOpen)
                    {
                        CloseDB();
                    }



                }
                lock (lockthis)
                {
                    if (currThreadCount > 0)
                        currThreadCount--;
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("Exception in EncError. Excp: " + excp.Message, 0, BACKUP_LOG);
            }
        }

        /// <summary>
        /// Drives the shadow-copy pass through the remote VSS client over repeated timer calls. The
        /// first call creates the client and the VSS folder, lists every open file and starts a
        /// full volume backup into that folder. Later calls only watch it: while the backup runs
        /// they cancel if asked, and when it ends they mark the pass finished, update the open-file
        /// list and report items with error 528, logging the session error on failure.
        /// </summary>
        public void BCVssOpenFilesProcess64()
        {
            int phase = 0;
            try
            {
                string sVssQueueFolder;
                long lngTotalCnt;
                Dictionary<string, cFile> colTempOpenFiles;

                phase = 1;
                colTempOpenFiles = mcPrepSet.VSSOpenFilesList();
                lngTotalCnt = colTempOpenFiles.Count;

                if (lngTotalCnt <= 0)
                {
                    return;
                }
                string[] fileArray;
                if (lngTotalCnt > 1)
                {
                    fileArray = new string[lngTotalCnt];

                }
                else
                {
                    fileArray = new string[1];
                }
                phase = 2;

                if (mcPrepSet.VssRequiredFileCount > 0 && lngTotalCnt > 0)
                {
                    if (mcPrepSet.VssOpenFileBackupStarted)
                    {
                        phase = 3;

                        if (vssLib64 != null)
                        {
                            phase = 31;
                            bool bResult = (bool)vssLib64.isBackupRunning;
                            if (bResult)
                            {
                                phase = 4;
                                if (bCanceled)
                                {
                                    vssLib64.CancelBackup();
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                }
                            }
                            else
                            {
                                phase = 5;
                                if (!vssLib64.BackupSuccess)
                                {
                                    phase = 51;
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib64.GetSessionError() + " in BCVssOpenFilesProcess", 0, BACKUP_LOG);
                                    mcPrepSet.UpdateVssOpenFileList(colTempOpenFiles);
                                    foreach (KeyValuePair<string, cFile> currObj in mcPrepSet.mColOpenFiles)
                                    {
                                        cFile currItem = currObj.Value;
                                        if (currItem.ErrorNumber == 528)
                                        {
                                            onCompressException(currItem.OriginalName, currItem.CompressedName, Convert.ToString(currItem.ModDate), currItem.ErrorString);
                                        }
                                    }

                                    return;
                                }

                                phase = 6;
                                clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 1, BACKUP_LOG);

                                // After a successful snapshot, numThreads is set to 1, and
                                // VssOpenFileBackupFinished lets BCCompress start items without
                                // the thread-count check.
                                numThreads = 1;

                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.UpdateVssOpenFileList(colTempOpenFiles);
                                foreach (KeyValuePair<string, cFile> currObj in mcPrepSet.mColOpenFiles)
                                {
                                    cFile currItem = currObj.Value;
                                    if (currItem.ErrorNumber == 528)
                                    {
                                        onCompressException(currItem.OriginalName, currItem.CompressedName, Convert.ToString(currItem.ModDate), currItem.ErrorString);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        phase = 7;
                        if (vssLib64 == null)
                        {
                            vssLib64 = new RemoteExchClient.VssClient();
                        }
                        phase = 8;
                        if (bCanceled)
                        {
                            vssLib64.CancelBackup();
                            mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                        }
                        sVssQueueFolder = AppendBS(VssTempFolder);
                        if (!Directory.Exists(sVssQueueFolder))
                        {
                            Directory.CreateDirectory(sVssQueueFolder);
                        }
                        phase = 9;
                        int cnt = 1;
                        // Files are listed in the order of the collection from VSSOpenFilesList;
                        // the array is sized to its count, so every slot is filled.
                        if (!bOpenFilesBackupInProgress)
                        {
                            foreach (KeyValuePair<string, cFile> currObj in colTempOpenFiles)
                            {
                                cFile currVssFiles = currObj.Value;

                                fileArray[cnt - 1] = currVssFiles.OriginalName;
                                clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(cnt) + " - " + currVssFiles.OriginalName, 1, BACKUP_LOG);
                                cnt++;
                            }
                            clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 1, BACKUP_LOG);

                            bOpenFilesBackupInProgress = true;
                            vssLib64.PerformVSSVolumeBackup(sVssQueueFolder, "Full", sVssQueueFolder, fileArray, "");
                            mcPrepSet.VssOpenFileBackupStarted = true;
                        }
                    }
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("(BCVssOpenFilesProcess64() - exception: " + excp.Message + " in Phase " + Convert.ToString(phase), 0, BACKUP_LOG);
            }
        }
        /// <summary>
        /// Same flow as BCVssOpenFilesProcess64, using the in-process VssLibrary.Session;
        /// BCCompress calls this one when is64Bit is false. Both share bOpenFilesBackupInProgress,
        /// so only one snapshot backup is started per instance.
        /// </summary>
        public void BCVssOpenFilesProcess()
        {
            int phase = 0;
            try
            {
                string sVssQueueFolder;
                long lngTotalCnt;
                Dictionary<string, cFile> colTempOpenFiles;

                phase = 1;
                colTempOpenFiles = mcPrepSet.VSSOpenFilesList();
                lngTotalCnt = colTempOpenFiles.Count;

                if (lngTotalCnt <= 0)
                {
                    return;
                }
                string[] fileArray;
                if (lngTotalCnt > 1)
                {
                    fileArray = new string[lngTotalCnt];

                }
                else
                {
                    fileArray = new string[1];
                }
                phase = 2;

                if (mcPrepSet.VssRequiredFileCount > 0 && lngTotalCnt > 0)
                {
                    if (mcPrepSet.VssOpenFileBackupStarted)
                    {
                        phase = 3;

                        if (vssLib != null)
                        {
                            phase = 31;
                            bool bResult = (bool)vssLib.isBackupRunning;
                            if (bResult)
                            {
                                phase = 4;
                                if (bCanceled)
                                {
                                    vssLib.CancelBackup();
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                                }
                            }
                            else
                            {
                                phase = 5;
                                if (!vssLib.BackupSuccess)
                                {
                                    phase = 51;
                                    mcPrepSet.VssOpenFileBackupFinished = true;
                                    clsLog.WriteLog("VSS Open Files backup failed. Error: " + vssLib.GetSessionError() + " in BCVssOpenFilesProcess", 0, BACKUP_LOG);
                                    mcPrepSet.UpdateVssOpenFileList(colTempOpenFiles);
                                    foreach (KeyValuePair<string, cFile> currObj in mcPrepSet.mColOpenFiles)
                                    {
                                        cFile currItem = currObj.Value;
                                        if (currItem.ErrorNumber == 528)
                                        {
                                            onCompressException(currItem.OriginalName, currItem.CompressedName, Convert.ToString(currItem.ModDate), currItem.ErrorString);
                                        }
                                    }

                                    return;
                                }

                                phase = 6;
                                clsLog.WriteLog("[Open File] VSS Snapshot Backup Finished.", 1, BACKUP_LOG);

                                numThreads = 1;

                                mcPrepSet.VssOpenFileBackupFinished = true;
                                mcPrepSet.UpdateVssOpenFileList(colTempOpenFiles);
                                foreach (KeyValuePair<string, cFile> currObj in mcPrepSet.mColOpenFiles)
                                {
                                    cFile currItem = currObj.Value;
                                    if (currItem.ErrorNumber == 528)
                                    {
                                        onCompressException(currItem.OriginalName, currItem.CompressedName, Convert.ToString(currItem.ModDate), currItem.ErrorString);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        phase = 7;
                        if (vssLib == null)
                        {
                            vssLib = new VssLibrary.Session();
                        }
                        phase = 8;
                        if (bCanceled)
                        {
                            vssLib.CancelBackup();
                            mcPrepSet.VssFileCopyErrorCount = mcPrepSet.VssRequiredFileCount;
                        }
                        sVssQueueFolder = AppendBS(VssTempFolder);
                        if (!Directory.Exists(sVssQueueFolder))
                        {
                            Directory.CreateDirectory(sVssQueueFolder);
                        }
                        phase = 9;
                        int cnt = 1;
                        if (!bOpenFilesBackupInProgress)
                        {
                            foreach (KeyValuePair<string, cFile> currObj in colTempOpenFiles)
                            {
                                cFile currVssFiles = currObj.Value;

                                fileArray[cnt - 1] = currVssFiles.OriginalName;
                                clsLog.WriteLog("[Open File] File added for VSS Snapshot backup - " + Convert.ToString(cnt) + " - " + currVssFiles.OriginalName, 1, BACKUP_LOG);
                                cnt++;
                            }
                            clsLog.WriteLog("[Open File] Starting VSS Snapshot backup.", 1, BACKUP_LOG);

                            bOpenFilesBackupInProgress = true;
                            vssLib.PerformVSSVolumeBackup(sVssQueueFolder, "Full", sVssQueueFolder, fileArray, "");
                            mcPrepSet.VssOpenFileBackupStarted = true;
                        }
                    }
                }
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("(BCVssOpenFilesProcess() - exception: " + excp.Message + " in Phase " + Convert.ToString(phase), 0, BACKUP_LOG);
            }
        }


        #endregion


        #region Data Store

        /// <summary>
        /// Creates a fresh dbMod from the current set ID, keys, extension, version and log path,
        /// records whether it opened, and loads the global filters. Errors are swallowed, leaving
        /// dbMod and globalfilters as far as they got.
        /// </summary>
        public void InitializeDB()
        {
            try
            {
                dbMod = new DBModule.modDB();
                dbMod.SecureKey = strSecureKey;
                dbMod.SetID = lngSetID;
                dbMod.EncryptMethod = intEncryptMethod;
                dbMod.Extension = strExtension;
                dbMod.Version = strVersion;
                dbMod.SessionLog = strSessionLog;
                bDBOpen = dbMod.IsDBOpen;
                globalfilters = dbMod.GetGlobalFilters();
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Closes dbMod only when bDBOpen is set, then clears the flag; errors are ignored, and a
        /// failed close leaves the flag set.
        /// </summary>
        public void CloseDB()
        {
            try
            {
                if (bDBOpen)
                {
                    dbMod.CloseDB();
                    bDBOpen = false;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Plugin items keyed by item name; the field is null until the first AddPluginItem call.
        /// </summary>
        Dictionary<string, cPluginItem> mColPluginItems;
        /// <summary>
        /// Stores one plugin item per name, with the first one added winning. The constructor takes
        /// the full-backup stamp as its last argument, after strFile and strWriterId.
        /// </summary>
        public void AddPluginItem(long lngSetid, string sItem, string sBkpType, string sDepFolder, string sPluginType, string sPluginExt, string sIncrList, string sBackupType, string sFilePath, string strFullBackupStamp, string strFile, string strWriterId)
        {
            if (mColPluginItems == null)
            {
                mColPluginItems = new Dictionary<string, cPluginItem>();
            }

            cPluginItem PluginItem = new cPluginItem(lngSetid, sItem, sBkpType, sDepFolder, sPluginType, sPluginExt, sIncrList, sBackupType, sFilePath, strFile, strWriterId, strFullBackupStamp);

            try
            {
                if (!mColPluginItems.ContainsKey(sItem))
                {
                    mColPluginItems.Add(sItem, PluginItem);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the DependentFolder of the plugin item that matches both name and plugin, and
        /// writes its stamp to sBackupStamp. With no match, or before any AddPluginItem call, it
        /// returns "Full" and leaves the stamp unchanged.
        /// </summary>
        public string getDependentFolder(string sItem, string sPluginName, ref string sBackupStamp)
        {
            string sDependenFolder = "Full";

            try
            {
                foreach (KeyValuePair<string, cPluginItem> currPair in mColPluginItems)
                {
                    cPluginItem currItem = currPair.Value;
                    if (currItem.PluginName == sPluginName && currItem.ItemName == sItem)
                    {
                        sDependenFolder = currItem.DependentFolder;
                        sBackupStamp = currItem.FullBackupStamp;
                    }
                }
                return sDependenFolder;
            }
            catch
            {
                return sDependenFolder;
            }

        }

        /// <summary>
        /// Counts the file as selected, builds its store name and writes a catalog row. Only
        /// non-patch files are also put on the compression queue; patch files are catalogued
        /// without being queued. An error returns false and the selected counts stay raised; a
        /// non-patch file that the catalog refuses is counted and reported as not prepared.
        /// </summary>
        public bool AppendCatalog(string filename, string fullname, DateTime lastwrite, DateTime lastaccess, DateTime created, long size)
        {
            try
            {
                //Prepare Set Variables
                lngschFilesToProcess = lngschFilesToProcess + 1;
                mlngFilesSelected++;
                mfullsize = mfullsize + size;
                // dbMod receives the running totals after each file, whether or not the catalog
                // write below succeeds.
                dbMod.FilesSelected = mlngFilesSelected;
                // Set the total bytes selected
                mlngBytesSelected += size;
                dbMod.BytesSelected = mlngBytesSelected;
                mlngFullCount++;

                // Plugin files get their plugin name, dependent folder and link type; other files
                // clear the plugin name and folder but keep the previous link type and backup
                // stamp.
                if (!checkPluginExt(fullname))
                {
                    strPluginName = "";
                    strDepFolder = "";
                }
                else
                {
                    dbMod.ExchTempFolder = AppendBS(TempPath) + "Exchange Server";  //might need to change this if other plugins use exchange temp folder
                    strPluginName = getPluginFromExt(fullname);
                    strDepFolder = getDependentFolder(getPluginItemName(fullname), strPluginName, ref strBackupStamp);
                    if (strDepFolder == "Full")
                    {
                        intLinkType = 1;
                    }
                    else
                    {
                        intLinkType = 2;
                    }

                }

                // On patch runs, a new base (PatchType 1) resets PatchCount and is named with
                // ResultCode 1, giving type letter B. A patch is named after its target file under
                // BitBackupTemp with the dummy layout and letter P. Neither is queued.
                if (intschType == BACKUP_PATCH)
                {
                    if (PatchType == 1)
                    {
                        PatchCount = 0;
                        strFullPFolder = "Full";
                        strStorename = StoreNameCreate(fullname, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);
                    }
                    else
                    {
                        strStorename = DummyStoreNameCreate(AppendBS(BitBackupTemp) + strTargetFile, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);
                    }
                    // Passes the base name, patch count, patch kind, target and folder that
                    // FileSelectionMet left for this file.
                    bool res = dbMod.AppendCatalog(fullname, strStorename, "", lastwrite, strPluginName, strDepFolder, strBackupStamp, strBasePatchName, lngPatchCount, lngBaseRes, intPatchType, strTargetFile, strFullPFolder);
                    if (res)
                    {
                        return true;
                    }
                    else
                    {
                        clsLog.WriteLog("(AppendCatalog error)" + dbMod.LastError, 0, BACKUP_LOG);
                        return false;
                    }
                }
                else
                {
                    // On non-patch runs the ResultCode has no effect, because only BitBackup uses
                    // it; the row is written with folder "Full" and empty patch fields.
                    strStorename = StoreNameCreate(fullname, strExtension, schFilesToProcess, intschType, intPatchType, strPluginName, intLinkType, size);
                    bool result = dbMod.AppendCatalog(fullname, strStorename, "", lastwrite, strPluginName, strDepFolder, strBackupStamp, "", 0, 0, 0, "", "Full");
                    if (!result)
                    {
                        clsLog.WriteLog("(AppendCatalog error)" + dbMod.LastError, 0, BACKUP_LOG);
                        // The file is not queued: its count is given back, so that FileCount stays
                        // the queue position plus one, and it is counted as not prepared.
                        lngschFilesToProcess--;
                        mcPrepSet.IncrementFilesNotPrepared();
                        onCompressException(fullname, strStorename, lastwrite.ToString(), dbMod.LastError);
                    }
                    else
                    {
                        cFile currCompFile = new cFile();
                        currCompFile.OriginalName = fullname;
                        currCompFile.EncryptedName = strStorename;
                        currCompFile.CompressedName = strStorename;
                        currCompFile.OriginalSize = size;
                        currCompFile.BackupStatus = 0;
                        currCompFile.EncryptMethod = intEncryptMethod;
                        // schFilesToProcess now equals this item's queue position plus one, and
                        // the compressor echoes it back as fcount.
                        currCompFile.FileCount = schFilesToProcess;
                        currCompFile.PatchType = intPatchType;
                        currCompFile.CompressComplete = false;
                        arrCompItems.Add(currCompFile);
                    }


                    return result;
                }

            }
            catch (Exception excp)
            {
                clsLog.WriteLog("(AppendCatalog)" + excp.Message, 0, BACKUP_LOG);
                return false;
            }
        }

        /// <summary>
        /// Builds a base patch name from the CRC, a seven-digit count, the file name without
        /// extension and the extension without dot, ending in .rbb. For C:\Data\report.docx, count
        /// 12 and extension folder ext, it gives ext\&lt;crc&gt;0000012reportdocx.rbb, or the same
        /// without the folder when OnlyName is true. Errors give "".
        /// </summary>
        public string GenBaseFileName(string strFileName, string strExt, long lCount, bool OnlyName)
        {
            try
            {
                string sCRC = CalculateCRC(strFileName);
                // A CRC of "0" is replaced by the folder path with ':' and '\' removed, so
                // C:\Data\ becomes CData.
                if (sCRC == "0")
                {
                    string sPath = Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                    sCRC = Strings.Replace(sPath, @"\", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                }
                string sFileCount = lCount.ToString("0000000");
                string sStoreName;
                if (OnlyName)
                {
                    sStoreName = sCRC + sFileCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
                }
                else
                {
                    sStoreName = strExt + "\\" + sCRC + sFileCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + ".rbb";
                }
                return sStoreName;
            }
            catch (Exception excp)
            {
                clsLog.WriteLog("(GenBaseFileName)" + excp.Message, 0, BACKUP_LOG);
                return "";
            }
        }

        /// <summary>
        /// Same parts as GenBaseFileName plus "patch" and the patch number, ending in .rbp; with
        /// PatchCount 3, the example above becomes ext\&lt;crc&gt;0000012reportdocxpatch3.rbp.
        /// </summary>
        public string GenTargetFileName(string strFileName, long PatchCount, string strExt, long lCount)
        {
            string sCRC = CalculateCRC(strFileName);
			if (sCRC == "0")
			{
				string sPath = Strings.Replace(GetFilePath(strFileName), ":", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
				sCRC = Strings.Replace(sPath, @"\", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
			}
			string sFileCount = lCount.ToString("0000000");
            string sStoreName = strExt + "\\" + sCRC + sFileCount + OnlyFileName(FileNameOnly(strFileName)) + FileExtensionOnly(strFileName) + "patch" + PatchCount.ToString() + ".rbp";
            return sStoreName;
        }

        /// <summary>
        /// Same layout as StoreNameCreate, but with zero CRC and size fields and link "N", because
        /// a patch target has no size yet. A name without ':' takes its drive code from its first character.
        /// </summary>
        public string DummyStoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType, int ResultCode, string PluginType, int LinkType, long lngSize)
        {
            string strNamePrefix;
            string strDate;
            string strPath;
            string strFileSize;
            string strFileCount;
            string strDriveLetterCode;
            string strCRC;
            string strBackupType;
            string strPluginType;
            string strSubFolderLinked;
            string strStoreName;
            int intNameLen = intStoreNameChars;
            // The CRC and size fields are filled with zeros at the same widths as in
            // StoreNameCreate, 8 and 12 characters, so both names keep one layout.
            strCRC = "00000000";

            if (intNameLen > 0)
            {
                strNamePrefix = FileNameOnly(strOrigName);
                bool bResult = clsgen.ContainsUnicodeCharacter(strNamePrefix);
                if (!bResult)
                {
                    if (Strings.Len(strNamePrefix) > intNameLen)
                    {
                        strNamePrefix = Strings.Left(strNamePrefix, intNameLen);
                    }
                    strNamePrefix = Strings.Replace(strNamePrefix, " ", "_", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                }
                else
                {
                    strNamePrefix = clsgen.ReplacedUnicodeFilename(strNamePrefix);
                    if (Strings.Len(strNamePrefix) > intNameLen)
                    {
                        strNamePrefix = Strings.Left(strNamePrefix, intNameLen);
                    }
                    strNamePrefix = Strings.Replace(strNamePrefix, " ", "_", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                }

            }
            else
            {
                strNamePrefix = "";
            }
            DateTime ldate = System.DateTime.Now;
            //// Get the datestring and file count string
            strDate = Strings.Format(ldate, "yyyyMMdd") + Strings.Format(ldate, "HHmm");
            strFileCount = lCount.ToString("0000000");
            // Pad the strings
            strFileSize = "000000000000";
            /// Get the drive letter and conver it to its ascii 10 char
            /// ex, c would 67
            int pos = strOrigName.IndexOf(":");
            strPath = strOrigName.Substring(0, Math.Max(pos, 1));
            strPath = strPath.ToUpper();
            strDriveLetterCode = Convert.ToString(Strings.Asc(strPath));
            string strTypeDescription = BackupTypeDescription(BackupType);
            strBackupType = "";
            if (strTypeDescription == "BitBackup")
            {
                if (ResultCode == 0) strBackupType = "F";
                if (ResultCode == 1) strBackupType = "B";
                if (ResultCode == 2) strBackupType = "P";

            }
            else
            {
                strBackupType = Strings.Left(strTypeDescription, 1);
            }
            switch (PluginType)
            {
                case "System State":
                    strPluginType = "S";
                    break;
                case "Active Directory":
                    strPluginType = "A";
                    break;
                case "SQL Server":
                    strPluginType = "Q";
                    break;
                case "Exchange Server":
                    strPluginType = "X";
                    break;
                case "SharePoint":
                    strPluginType = "P";
                    break;
                case "Exchange Server(VSS)":
                    strPluginType = "C";
                    break;
                case "Exchange Server-Database Level":
                    strPluginType = "C";
                    break;
                case "Active Directory(VSS)":
                    strPluginType = "D";
                    break;
                case "Outlook":
                    strPluginType = "O";
                    break;
                default:
                    strPluginType = "N";
                    break;
            }
            strSubFolderLinked = "N";
            if (strNamePrefix != "") strNamePrefix = strNamePrefix + "_";
            // Unlike StoreNameCreate, this appends the whole sExt rather than its last three
            // characters.
            strStoreName = strNamePrefix + strDate + "." + strCRC + strFileSize + strFileCount + strDriveLetterCode + strBackupType + strPluginType + strSubFolderLinked + sExt + ".rbx";
            return strStoreName;

        }

        /// <summary>
        /// Builds the stored copy's name as: name prefix_, date and hour-minute, ".", CRC, 12-digit
        /// size, 7-digit count, drive code, type, plugin, link, the last 3 extension characters,
        /// then ".rbx". For example, "C:\My File.txt", 4 chars, 1234 bytes, count 5, Full, no
        /// plugin, link 0 gives "My_F_&lt;date&gt;&lt;HHmm&gt;.&lt;crc&gt;0000000012340000005" +
        /// "67FNN" + ext + ".rbx".
        /// </summary>
        public string StoreNameCreate(string strOrigName, string sExt, long lCount, int BackupType, int ResultCode, string PluginType, int LinkType, long lngSize)
        {
            string strNamePrefix;
            string strDate;
            string strPath;
            string strFileSize;
            string strFileCount;
            string strDriveLetterCode;
            string strCRC;
            string strBackupType;
            string strPluginType;
            string strSubFolderLinked;
            string strStoreName;
            int intNameLen = intStoreNameChars;
            // A CRC of "0" or "" (from a CalculateCRC failure) becomes eight zeros.
            strCRC = CalculateCRC(strOrigName);
            if (strCRC == "0")
            {
                strCRC = "00000000";
            }
            else if (strCRC == "")
            {
                strCRC = "00000000";
            }
            // Truncation happens before spaces become underscores, so with 8 characters Annual
            // Report.pdf gives Annual R and then Annual_R. Names with Unicode characters are first
            // rewritten by clsgen.
            if (intNameLen > 0)
            {
                strNamePrefix = FileNameOnly(strOrigName);
                bool bResult = clsgen.ContainsUnicodeCharacter(strNamePrefix);
                if (!bResult)
                {
                    if (Strings.Len(strNamePrefix) > intNameLen)
                    {
                        strNamePrefix = Strings.Left(strNamePrefix, intNameLen);
                    }
                    strNamePrefix = Strings.Replace(strNamePrefix, " ", "_", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                }
                else
                {
                    strNamePrefix = clsgen.ReplacedUnicodeFilename(strNamePrefix);
                    if (Strings.Len(strNamePrefix) > intNameLen)
                    {
                        strNamePrefix = Strings.Left(strNamePrefix, intNameLen);
                    }
                    strNamePrefix = Strings.Replace(strNamePrefix, " ", "_", 1, -1, Microsoft.VisualBasic.CompareMethod.Text);
                }

            }
            else
            {
                strNamePrefix = "";
            }
            DateTime ldate = System.DateTime.Now;
            //// Get the datestring and file count string
            strDate = Strings.Format(ldate, "yyyyMMdd") + Strings.Format(ldate, "HHmm");
            strFileCount = lCount.ToString("0000000");
            // Pad the strings
            strFileSize = lngSize.ToString("000000000000");
            /// Get the drive letter and conver it to its ascii 10 char
            /// ex, c would 67
            int pos = strOrigName.IndexOf(":");
            // The part before ':' is upper-cased and its first character's code is taken, so c:\x
            // gives 67. With no ':', the first character is used, so a UNC path gives 92 for '\'.
            strPath = strOrigName.Substring(0, Math.Max(pos, 1));
            strPath = strPath.ToUpper();
            strDriveLetterCode = Convert.ToString(Strings.Asc(strPath));
            string strTypeDescription = BackupTypeDescription(BackupType);
            strBackupType = "";
            if (strTypeDescription == "BitBackup")
            {
                if (ResultCode == 0) strBackupType = "F";
                if (ResultCode == 1) strBackupType = "B";
                if (ResultCode == 2) strBackupType = "P";

            }
            else
            {
                strBackupType = Strings.Left(strTypeDescription, 1);
            }

            // Plugin letters must match getPluginFromExt's names exactly; two names share C, and
            // unmatched names, including "", give N.
            switch (PluginType)
            {
                case "System State":
                    strPluginType = "S";
                    break;
                case "Active Directory":
                    strPluginType = "A";
                    break;
                case "SQL Server":
                    strPluginType = "Q";
                    break;
                case "Exchange Server":
                    strPluginType = "X";
                    break;
                case "SharePoint":
                    strPluginType = "P";
                    break;
                case "Exchange Server(VSS)":
                    strPluginType = "C";
                    break;
                case "Exchange Server-Database Level":
                    strPluginType = "C";
                    break;
                case "Active Directory(VSS)":
                    strPluginType = "D";
                    break;
                case "Outlook":
                    strPluginType = "O";
                    break;
                default:
                    strPluginType = "N";
                    break;
            }
            strSubFolderLinked = "";
            // LinkType 0, 1 and 2 give N, F and D; any other value adds no letter.
            if (LinkType == 0)
            {
                strSubFolderLinked = "N";
            }
            if (LinkType == 1)
            {
                strSubFolderLinked = "F";
            }
            if (LinkType == 2)
            {
                strSubFolderLinked = "D";
            }
            if (strNamePrefix != "") strNamePrefix = strNamePrefix + "_";
            // Only the last three characters of sExt are kept; a shorter sExt is used whole.
            strStoreName = strNamePrefix + strDate + "." + strCRC + strFileSize + strFileCount + strDriveLetterCode + strBackupType + strPluginType + strSubFolderLinked + Strings.Right(sExt, 3) + ".rbx";
            return strStoreName;

        }

        /// <summary>
        /// Adds one trailing backslash when missing: C:\Temp becomes C:\Temp\, a path that already
        /// ends in one is returned as is, and null throws.
        /// </summary>
        public static string AppendBS(string strA)
        {
            string strResult;
            if (strA.EndsWith(@"\"))
            {
                strResult = strA;
            }
            else
            {
                strResult = strA + @"\";
            }
            return strResult;
        }

        /// <summary>
        /// Names the schedule type from its constant; StoreNameCreate takes the first letter of the
        /// name, or switches on "BitBackup".
        /// </summary>
        public string BackupTypeDescription(int intType)
        {
            if (intType == BACKUP_FULL)
            {
                return "Full";
            }
            else if (intType == BACKUP_INCREMENTAL)
            {
                return "Incremental";
            }
            else if (intType == BACKUP_PATCH)
            {
                return "BitBackup";
            }
            else if (intType == BACKUP_DIFFERENTIAL)
            {
                return "Differential";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Deletes a file and then its folder if that folder holds no files. The folder delete is
        /// not recursive, and any error, such as one from a remaining subfolder, is ignored.
        /// </summary>
        private void DelFileAndFolder(string strFile)
        {
            try
            {
                string strPath;
                FileInfo ffile = new FileInfo(strFile);
                if (ffile.Exists)
                {
                    ffile.Delete();
                }
                strPath = GetFilePath(strFile);
                DirectoryInfo dr = new DirectoryInfo(strPath);
                if (dr.GetFiles().Length == 0)
                {
                    dr.Delete();
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Delegates to the CRC helper; an exception is logged and gives "", which StoreNameCreate
        /// turns into eight zeros.
        /// </summary>
        public string CalculateCRC(string strFilename)
        {
            try
            {
                string strCRC;
                rbmiscClass rbmisc = new rbmiscClass();
                strCRC = rbmisc.CalculateCRC(ref strFilename);
                return strCRC;
            }
            catch (Exception excp)
            {
                clsLog.WriteLog("(CalculateCRC)" + excp.Message, 0, BACKUP_LOG);
                return "";
            }

        }

        

        #endregion
        /// <summary>
        /// Builds filters for single files, where each entry describes a file to reject: exclusion
        /// patterns, set attributes, and sizes or dates outside the limits, wrapped in NotFilter.
        /// GetFilters builds the opposite form for folder scans. This method has no catch, so a
        /// failure reaches the file loop in ProcessSelections.
        /// </summary>
        public Filter[] GetFileFilters(string strExclude)
        {
            Filter[] filters;
            // Ten slots; at most nine filters are added here.
            Filter[] tempfilters = new Filter[10];
            // we need this array: all null or non-initilized filters
            Filter[] ret_filters;
            int num = 0;

            if (m_sASExcludeList != "")
            {
                tempfilters.SetValue(new NameFilter(m_sASExcludeList, FilterScope.Files), num);
                num++;
            }

            if (strExclude != "")
            {
                tempfilters.SetValue(new NameFilter(strExclude, FilterScope.CurrentFolder), num);
                num++;
            }

            if (m_bSkipHidden)
            {
                tempfilters.SetValue(new AttributeFilter(FileAttributes.Hidden, FilterScope.Files), num);
                num++;
            }
            if (m_bSkipReadOnly)
            {
                tempfilters.SetValue(new AttributeFilter(FileAttributes.ReadOnly, FilterScope.Files), num);
                num++;
            }
            if (m_bSkipSystem)
            {
                tempfilters.SetValue(new AttributeFilter(FileAttributes.System, FilterScope.Files), num);
                num++;
            }
            if (m_bSkipTemp)
            {
                tempfilters.SetValue(new AttributeFilter(FileAttributes.Temporary, FilterScope.Files), num);
                num++;
            }
            if (m_bSkipReparsePointFiles)
            {
                tempfilters.SetValue(new AttributeFilter(FileAttributes.ReparsePoint, FilterScope.Files), num);
                num++;
            }            
            if (m_bSizeFilter)
            {
                tempfilters.SetValue(new NotFilter(new SizeFilter(m_MinFileSize, m_MaxFileSize)), num);
                num++;
            }
            if (m_bDateFilter)
            {
                tempfilters.SetValue(new NotFilter(new DateTimeFilter(m_MinDate, m_MaxDate, DateTimeFilter.ApplicableDateTime.LastWriteDateTime | DateTimeFilter.ApplicableDateTime.LastAccessDateTime | DateTimeFilter.ApplicableDateTime.CreationDateTime, FilterScope.Files)), num);
                num++;
            }

            // Slots are filled from 0 in order, so copying the non-null entries keeps the first
            // num filters in their order.
            ret_filters = new Filter[num];

            int index = 0;
            foreach (Filter curr in tempfilters)
            {
                if ((object)curr != null)
                {
                    ret_filters.SetValue(curr, index);
                    index++;
                }
            }
            filters = Filter.GetFiltersFromParams(ret_filters);
            return filters;

        }

        /// <summary>
        /// Builds filters for folder scans, where each entry describes files to keep: exclusion
        /// patterns and attributes wrapped in NotFilter, include patterns, and the size and date
        /// ranges as they are.
        /// </summary>
        public Filter[] GetFilters(string strExclude)
        {
            try
            {
                Filter[] filters;
                // All ten possible filters fit exactly in these ten slots.
                Filter[] tempfilters = new Filter[10];
                // we need this array: all null or non-initilized filters
                Filter[] ret_filters;
                int num = 0;

                if (m_sASExcludeList != "")
                {
                    tempfilters.SetValue(new NotFilter(new NameFilter(m_sASExcludeList, FilterScope.Files)), num);
                    num++;
                }

                if (m_sASIncludeList != "")
                {
                    tempfilters.SetValue(new NameFilter(m_sASIncludeList, FilterScope.Files), num);
                    num++;
                }

                if (strExclude != "")
                {
                    tempfilters.SetValue(new NotFilter(new NameFilter(strExclude, FilterScope.CurrentFolder)), num);
                    num++;
                }

                if (m_bSkipHidden)
                {
                    tempfilters.SetValue(new NotFilter(new AttributeFilter(FileAttributes.Hidden, FilterScope.Files)), num);
                    num++;
                }
                if (m_bSkipReadOnly)
                {
                    tempfilters.SetValue(new NotFilter(new AttributeFilter(FileAttributes.ReadOnly, FilterScope.Files)), num);
                    num++;
                }
                if (m_bSkipSystem)
                {
                    tempfilters.SetValue(new NotFilter(new AttributeFilter(FileAttributes.System, FilterScope.Files)), num);
                    num++;
                }
                if (m_bSkipTemp)
                {
                    tempfilters.SetValue(new NotFilter(new AttributeFilter(FileAttributes.Temporary, FilterScope.Files)), num);
                    num++;
                }
                if (m_bSkipReparsePointFiles)
                {
                    tempfilters.SetValue(new NotFilter(new AttributeFilter(FileAttributes.ReparsePoint, FilterScope.Files)), num);
                    num++;
                }                
                if (m_bSizeFilter)
                {
                    tempfilters.SetValue(new SizeFilter(m_MinFileSize, m_MaxFileSize), num);
                    num++;
                }
                if (m_bDateFilter)
                {
                    tempfilters.SetValue(new DateTimeFilter(m_MinDate, m_MaxDate, DateTimeFilter.ApplicableDateTime.LastWriteDateTime | DateTimeFilter.ApplicableDateTime.LastAccessDateTime | DateTimeFilter.ApplicableDateTime.CreationDateTime, FilterScope.Files), num);
                    num++;
                }

                ret_filters = new Filter[num];

                int index = 0;
                foreach (Filter curr in tempfilters)
                {
                    if ((object)curr != null)
                    {
                        ret_filters.SetValue(curr, index);
                        index++;
                    }
                }
                filters = Filter.GetFiltersFromParams(ret_filters);
                return filters;
            }
            catch (Exception fex)
            {
                clsLog.WriteLog("(GetFilters) " + fex.Message,0,BACKUP_LOG);
                // A failure is logged, and null is handed on to GetFiles.
                return null;
            }
        }
        /// <summary>
        /// Re-raises each item reported by the scan as FileSelectedEvent, before this class's own
        /// selection rules run; nothing happens without a subscriber.
        /// </summary>
        public void fileEvents_ItemProgression(object sender, ItemProgressionEventArgs e)
        {
            if(onFileSelected != null){
                onFileSelected(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime, e.CurrentItem.LastAccessDateTime, e.CurrentItem.CreationDateTime);
            }
        }
        /// <summary>
        /// Byte progress is reported through the same FileSelectedEvent as item progress.
        /// </summary>
        public void fileEvents_ByteProgression(object sender, ByteProgressionEventArgs e)
        {
            if (onFileSelected != null)
            {
                onFileSelected(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime, e.CurrentItem.LastAccessDateTime, e.CurrentItem.CreationDateTime);
            }
        }

        /// <summary>
        /// Forwards scan item errors as FException, with dates as strings; unlike PathException, it
        /// leaves the library's action unchanged.
        /// </summary>
        public void fileEvents_ItemException(object sender, ItemExceptionEventArgs e)
        {
            if (onFileExcp != null)
            {
                onFileExcp(e.CurrentItem.Name, e.CurrentItem.HostedFullName, e.CurrentItem.LastWriteDateTime.ToString(), e.CurrentItem.LastAccessDateTime.ToString(), e.CurrentItem.CreationDateTime.ToString(), e.Exception.ToString());
            }
        }

        /// <summary>
        /// Reports each folder the scan enters as FScan.
        /// </summary>
        public void fileEvents_ScanningFolder(object sender, ScanningFolderEventArgs e)
        {
            if (onFolderScan != null)
            {
                onFolderScan(e.CurrentItem.Name, e.CurrentItem.HostedFullName);
            }
        }

        /// <summary>
        /// Keeps the exclusions that start with selectFolder and turns each into its last path
        /// segment plus '*', after dropping a trailing \*. For C:\Data with excludes C:\Data\Temp\*
        /// and D:\Other, the result is Temp*. StartsWith is case-sensitive, so c:\data\temp is not
        /// kept.
        /// </summary>
        public string getCurrentExcludeList(string selectFolder, ArrayList excludeList)
        {
            string newExcludeList = string.Empty;
            foreach (string curr in excludeList)
            {
                string excludedir = curr;
                if (Strings.Right(excludedir, 2) == "\\*")
                {
                    excludedir = Strings.Left(curr, excludedir.Length - 2);
                }
                if (excludedir.StartsWith(selectFolder))
                {
                    newExcludeList += (newExcludeList == string.Empty) ? Path.GetFileName(excludedir) + "*" : "|" + Path.GetFileName(excludedir) + "*";
                }
            }

            return newExcludeList;
        }

        /// <summary>
        /// Handles only PathTooLongException: it is logged to both logs as advisory 328 and the
        /// item is ignored so the scan continues. Other path errors keep the library's default
        /// action.
        /// </summary>
        public void fileEvents_PathException(object sender, PathExceptionEventArgs e)
        {
            if (e.Exception is PathTooLongException)
            {
                clsLog.WriteLog("Scan Warning: (non-fatal advisory) '" + e.Path.ToString() + "' (328) A file was skipped because its resulting filename on disk would exceed 260 characters.", 0, SESSION_LOG);
                clsLog.WriteLog("Scan Warning: (non-fatal advisory) '" + e.Path.ToString() + "' (328) A file was skipped because its resulting filename on disk would exceed 260 characters.", 0, BACKUP_LOG);
                e.Action = ItemExceptionAction.Ignore;
            }            
        }


        #region Properties

        public long SetID
        {
            set { lngSetID = value; }
            get { return lngSetID; }
        }

        public string Extension
        {
            set { strExtension = value; }
            get { return strExtension; }
        }

        public string DBError
        {
            set { strDBError = value; }
            get { return strDBError; }
        }

        public string SecureKey
        {
            set { strSecureKey = value; }
            get { return strSecureKey; }
        }

        public int EncryptMethod
        {
            set { intEncryptMethod = value; }
            get { return intEncryptMethod; }
        }

        public string StoreName
        {
            set { strStorename = value; }
            get { return strStorename; }
        }

        public string PluginName
        {
            set { strPluginName = value; }
            get { return strPluginName; }
        }

        public string DepFolder
        {
            set { strDepFolder = value; }
            get { return strDepFolder; }
        }

        public string BackupStamp
        {
            set { strBackupStamp = value; }
            get { return strBackupStamp; }
        }

        public string BasePatchName
        {
            set { strBasePatchName = value; }
            get { return strBasePatchName; }
        }

        public long PatchCount
        {
            set { lngPatchCount = value; }
            get { return lngPatchCount; }
        }

        public long BaseRes
        {
            set { lngBaseRes = value; }
            get { return lngBaseRes; }
        }

        public long PatchResult
        {
            set { lngPatchResult = value; }
            get { return lngPatchResult; }
        }

        public string PatchName
        {
            set { strPatchName = value; }
            get { return strPatchName; }
        }

        public string FullPFolder
        {
            set { strFullPFolder = value; }
            get { return strFullPFolder; }
        }

        /// <summary>
        /// Running file number used in store names and as FileCount; AppendCatalog raises it and
        /// gives it back when a catalog write fails.
        /// </summary>
        public long schFilesToProcess
        {
            set { lngschFilesToProcess = value; }
            get { return lngschFilesToProcess; }
        }

        public int schType
        {
            set { intschType = value; }
            get { return intschType; }
        }

        public int LinkType
        {
            set { intLinkType = value; }
            get { return intLinkType; }
        }

        public int StoreNameChars
        {
            set { intStoreNameChars = value; }
            get { return intStoreNameChars; }
        }

        /// <summary>
        /// 1 for a new base and 2 for a patch; FileSelectionMet sets it on patch runs, and
        /// AppendCatalog reads it.
        /// </summary>
        public int PatchType
        {
            set { intPatchType = value; }
            get { return intPatchType; }
        }

        public string TargetFile
        {
            set { strTargetFile = value; }
            get { return strTargetFile; }
        }

        public long FilesSelected
        {
            set { mlngFilesSelected = value; }
            get { return mlngFilesSelected; }
        }

        public long BytesSelected
        {
            set { mlngBytesSelected = value; }
            get { return mlngBytesSelected; }
        }

        public long FullSize
        {
            set { mfullsize = value; }
            get { return mfullsize; }
        }

        public long FullCount
        {
            set { mlngFullCount = value; }
            get { return mlngFullCount; }
        }

        /// <summary>
        /// Output folder for compressed files and prefix for plugin temp files; it must be set
        /// before compression, because AppendBS is applied to it.
        /// </summary>
        public string TempPathLocation
        {
            set
            {
                TempPath = value;
            }
            get
            {
                return TempPath;
            }
        }

        public string BitBackupTemp
        {
            set
            {
                BitBackupRefPath = value;
            }
            get
            {
                return BitBackupRefPath;
            }
        }

        /// <summary>
        /// Passed to the compressor as its password for every file.
        /// </summary>
        public string UnsecureKey
        {
            set { mUnsecurekey = value; }
            get { return mUnsecurekey; }
        }

        public string Comment
        {
            set { strComment = value; }
            get { return strComment; }
        }

        public string HexKey
        {
            set { strHexKey = value; }
            get { return strHexKey; }
        }

        public long NumOfPatches
        {
            set { mlngNumOfPatches = value; }
            get { return mlngNumOfPatches; }
        }

        public long ThresholdSize
        {
            set { mlngThresholdSize = value; }
            get { return mlngThresholdSize; }
        }


        #endregion


        //Temporary connection object to logging database
        public void InitiateConnection()
        {
            // Opens oleDB for the patch queries. While _ConnString is null, the string is built
            // from the registry: DBType 0 uses a backup.mdb file under the ClientDB folder through
            // the Jet provider, and DBType 1 uses SQLOLEDB, with user and password when DBUser is
            // set and integrated security otherwise. Each call replaces oleDB with a new open
            // connection. Failures are only logged, so the next query in FileSelectionMet throws
            // and that file is rejected.
            try
            {
			   if (_ConnString == null)
			   {
			        RegistryKey hKLMSub = null;
                    hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings", true);
                    if (hKLMSub == null)
                    {
                        hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings", true);
                    }
					
                    _DBPath = AppendBS(Convert.ToString(hKLMSub.GetValue("ClientDB"))) + @"backup.mdb";
                    if (_DBPath == null)
                    {
                        _DBPath = @"C:\Program Files\Remote Backup\backup.mdb";
                    }

                    try
                    {
                        // A missing DBType converts to 0, and a value that cannot be converted
                        // also becomes 0.
                        intDBType = Convert.ToInt32(hKLMSub.GetValue("DBType"));
                    }
                    catch
                    {
                        intDBType = 0;
                    }

                    // These four values must exist: ToString on a missing one throws, _ConnString
                    // stays null, and the next call reads the registry again.
                    sDBDatabase = hKLMSub.GetValue("DBName").ToString();
                    sDBServer = hKLMSub.GetValue("DBServer").ToString();
                    sDBUser = hKLMSub.GetValue("DBUser").ToString();
                    sDBPass = hKLMSub.GetValue("DBPass").ToString();

                    // A DBType other than 0 or 1 leaves _ConnString null, so Open fails and the
                    // failure is logged.
                    if (intDBType == 0)
                    {
                        _ConnString = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + _DBPath;
                    }
                    else if (intDBType == 1)
                    {
                        if(sDBUser != null && sDBUser != "")
                        {
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" + sDBDatabase + ";UserId=" + sDBUser + ";Password=" + sDBPass + ";";
                        }
                        else
                        {
                            _ConnString = "Provider=SQLOLEDB;Data Source=" + sDBServer + ";Initial Catalog=" + sDBDatabase + ";Integrated Security=SSPI;";
                        }
                    }
                }

                oleDB = new OleDbConnection(_ConnString);
                oleDB.Open();
            }
            catch (System.Exception excp)
            {
                clsLog.WriteLog("Error in establishing connection to the database " + excp.Message, 0, SESSION_LOG);
            }
        }
    }
}
