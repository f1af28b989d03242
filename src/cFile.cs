/*
 * Holds the state of one backup item as it moves through preparation, compression, patching and
 * open-file copying. It is a plain set of properties with no logic, so nothing checks that the
 * flags agree; callers such as cPrepSet set them. cPrepSet keys its open-file dictionary by
 * OriginalName and reads VssBackupRequired, VssBackupFinished, PrepFinished and VssBackupFile to
 * decide which files still need a copy and whether the copy succeeded.
 */
using System;

namespace ScanLibrary
{
    class cFile
    {

        /// <summary>
        /// cPrepSet uses this as the dictionary key for open-file tracking, so it must be set and
        /// not null before the item is added there, or the add fails.
        /// </summary>
        private string mOriginalName;
        private long mOriginalSize;
        private string mEncryptedName;
        private string mCompressedName;
        /// <summary>
        /// cPrepSet sets this to constants.RBS_PREPARED when an open-file copy is missing, together
        /// with PrepFinished, ErrorNumber and ErrorString.
        /// </summary>
        private int mBackupStatus;
        private long mCompressedSize;
        /// <summary>
        /// Backs CompressComplete only; the CompressionCompleted auto-property further down is a
        /// separate flag, so setting one leaves the other unchanged.
        /// </summary>
        private bool mCompressComplete;
        /// <summary>
        /// Once this is true, cPrepSet.VSSOpenFilesList no longer offers the file for an open-file
        /// copy, whatever the VSS flags say.
        /// </summary>
        private bool mPrepFinished;
        private bool mInProgress;

        /// <summary>
        /// cPrepSet sets this and mErrorString together when an open-file copy is missing.
        /// </summary>
        private long mErrorNumber;
        private string mErrorString;
        private int mEncryptMethod;

        private long mFileCount;

        //used for patching and catalog backups
        private int mPatchType;
        private int mPatchResult;
        private string mPluginName;
        private string mDependentFolder;
        private string mPatchName;
        private string mTempPFile;
        /// <summary>
        /// These patch fields share names with clsPatch's BasePatchName and PatchCount, but nothing
        /// in this class copies values between them.
        /// </summary>
        private string mBasePatchName;
        private long mPatchCount;

        //for backwards compatability
        public bool CompressionCompleted { get; set; }

        //VSS support - open files
        private bool bVssBackupRequired;
        private bool bVssBackupStarted;
        /// <summary>
        /// cPrepSet.UpdateVssOpenFileList sets this to true whether or not the copy exists; only
        /// after that does CheckVSSCollection hand the item back and remove it from the collection.
        /// </summary>
        private bool bVssBackupFinished;
        /// <summary>
        /// Path of the shadow copy. cPrepSet treats the copy as done only if a file exists at this
        /// path, so a null path counts as missing.
        /// </summary>
        private string sVssBackupFile;

        /// <summary>
        /// Independent of cPrepSet.VSSFileIndex; no code in this class assigns it from that
        /// counter.
        /// </summary>
        private long lngVssBackupFileIndex;
        private string sVssOriginalFilename;  //original filename, but could also be full path
        private bool bVssPatchAttempted;  //indicates vss backup instigated the file prepare


        /// <summary>
        /// Defaults to DateTime.MinValue until assigned.
        /// </summary>
        private System.DateTime modifieddate;

        public System.DateTime ModDate
        {
            get { return modifieddate; }
            set { modifieddate = value; }
        }


        //VSS support

        public bool VssBackupRequired
        {
            get
            {
                return bVssBackupRequired;
            }
            set
            {
                bVssBackupRequired = value;
            }
        }

        public bool VssBackupStarted
        {
            get
            {
                return bVssBackupStarted;
            }
            set
            {
                bVssBackupStarted = value;
            }
        }

        public bool VssBackupFinished
        {
            get
            {
                return bVssBackupFinished;
            }
            set
            {
                bVssBackupFinished = value;
            }
        }

        public string VssBackupFile
        {
            get
            {
                return sVssBackupFile;
            }
            set
            {
                sVssBackupFile = value;
            }
        }


        public long VssBackupFileIndex
        {
            get
            {
                return lngVssBackupFileIndex;
            }
            set
            {
                lngVssBackupFileIndex = value;
            }
        }

        public string VssOriginalFilename
        {
            get
            {
                return sVssOriginalFilename;
            }
            set
            {
                sVssOriginalFilename = value;
            }
        }

        public bool VssPatchAttempted
        {
            get
            {
                return bVssPatchAttempted;
            }
            set
            {
                bVssPatchAttempted = value;
            }
        }

        /// <summary>
        /// cPrepSet clears this when it finishes an open-file copy.
        /// </summary>
        public bool InProgress
        {
            get
            {
                return mInProgress;
            }
            set
            {
                mInProgress = value;
            }

        }

        /// <summary>
        /// cPrepSet also clears this when an open-file copy finishes, so compression is treated as
        /// not done for that file.
        /// </summary>
        public bool CompressComplete
        {
            get
            {
                return mCompressComplete;
            }
            set
            {
                mCompressComplete = value;
            }

        }


        public string OriginalName
        {
            get
            {
                return mOriginalName;
            }
            set
            {
                mOriginalName = value;
            }

        }

        /// <summary>
        /// Numeric fields start at 0 and string fields at null until set; no property here
        /// validates sizes or names.
        /// </summary>
        public long OriginalSize
        {
            get
            {
                return mOriginalSize;
            }

            set
            {
                mOriginalSize = value;
            }
        }

        public string EncryptedName
        {
            get
            {
                return mEncryptedName;
            }
            set
            {
                mEncryptedName = value;
            }
        }

        public string CompressedName
        {
            get
            {
                return mCompressedName;
            }
            set
            {
                mCompressedName = value;
            }

        }

        public int BackupStatus
        {
            get
            {
                return mBackupStatus;
            }
            set
            {
                mBackupStatus = value;
            }

        }

        public long CompressedSize
        {
            get
            {
                return mCompressedSize;
            }
            set
            {
                mCompressedSize = value;
            }

        }

        public bool PrepFinished
        {
            get
            {
                return mPrepFinished;
            }
            set
            {
                mPrepFinished = value;
            }

        }

        public long ErrorNumber
        {
            get
            {
                return mErrorNumber;
            }
            set
            {
                mErrorNumber = value;
            }

        }

        public string ErrorString
        {
            get
            {
                return mErrorString;
            }
            set
            {
                mErrorString = value;
            }

        }

        public int EncryptMethod
        {
            get
            {
                return mEncryptMethod;
            }
            set
            {
                mEncryptMethod = value;
            }
        }

        public long FileCount
        {
            get
            {
                return mFileCount;
            }
            set
            {
                mFileCount = value;
            }

        }


        public int PatchType
        {
            get
            {
                return mPatchType;
            }
            set
            {
                mPatchType = value;
            }

        }

        public int PatchResult
        {
            get
            {
                return mPatchResult;
            }
            set
            {
                mPatchResult = value;
            }

        }

        public string PluginName
        {
            get
            {
                return mPluginName;
            }

            set
            {
                mPluginName = value;
            }

        }

        public string DependentFolder
        {
            get
            {
                return mDependentFolder;
            }

            set
            {
                mDependentFolder = value;
            }

        }


        public string PatchName
        {
            get
            {
                return mPatchName;
            }

            set
            {
                mPatchName = value;
            }

        }

        public string TempPFile
        {
            get
            {
                return mTempPFile;
            }

            set
            {
                mTempPFile = value;
            }

        }

        public string BasePatchName
        {
            get
            {
                return mBasePatchName;
            }

            set
            {
                mBasePatchName = value;
            }

        }

        public long PatchCount
        {
            get
            {
                return mPatchCount;
            }

            set
            {
                mPatchCount = value;
            }

        }




    }
}
