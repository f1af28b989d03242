/*
 * Tracks the progress of preparing one backup set. It keeps counters for files loaded, prepared
 * and not prepared, plus counters and a dictionary for files that need an open-file (VSS) copy.
 * VSSOpenFilesList selects files still waiting for a copy; UpdateVssOpenFileList marks a batch
 * finished and tallies successes and missing copies; CheckVSSCollection then hands each finished
 * file back once and removes it. All of these share the same cFile objects, so a change made
 * through one is seen through the others. Errors in the open-file routines go to a fixed log file
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;

namespace ScanLibrary
{
    class cPrepSet
    {

        /// <summary>
        /// IncrementVssRequiredFileCount raises this count, the process count and the file index by
        /// one each, so after three calls from zero all three read 3.
        /// </summary>
        private long m_lngVssRequiredFileCount;  //holds final count for all vss required files
        /// <summary>
        /// Counts files still waiting for their open-file copy. It rises with the required count
        /// and drops once per file in UpdateVssOpenFileList, never below zero.
        /// </summary>
        private long m_lngVssFileProcessCount;  //returns value for the number of files being processed

        private long m_lngVssCopyDoneCount; //holds the count for actual vss files copied across
        private long m_lngVssCopyErrorCount; //holds error counts for backups

        private bool m_bOpenFileBackupStarted;
        private bool m_bOpenFileBackupFinished;

        private bool m_bVssVariablesReset;

        private long m_lngVSSFileIndex;
        /// <summary>
        /// Keyed by cFile.OriginalName. Because the field is public, code outside this class can
        /// change it without the duplicate check in AddFileToVSSCollection.
        /// </summary>
        public Dictionary<string, cFile> mColOpenFiles = new Dictionary<string, cFile>();

        //re-located variables
        private long mlngFilesPrepared;
        private long mlngFilesNotPrepared;
        private long mlngLoadedCount;
        /// <summary>
        /// Both IncrementFilesPrepared and IncrementFilesNotPrepared raise this, so unless a setter
        /// intervenes it equals prepared plus not prepared: 5 prepared and 2 not prepared give 7.
        /// </summary>
        private long mlngBatchFilesProcessed;

        public long LoadedCount
        {
            get
            {
                return mlngLoadedCount;
            }
            set
            {
                mlngLoadedCount = value;
            }

        }

        public long BatchFilesProcessed
        {
            get
            {
                return mlngBatchFilesProcessed;
            }
            set
            {
                mlngBatchFilesProcessed = value;
            }

        }

        public long FilesPrepared
        {
            get
            {
                return mlngFilesPrepared;
            }
            set
            {
                mlngFilesPrepared = value;
            }

        }

        public long FilesNotPrepared
        {
            get
            {
                return mlngFilesNotPrepared;
            }
            set
            {
                mlngFilesNotPrepared = value;
            }

        }

        public long VssRequiredFileCount
        {
            get
            {
                return m_lngVssRequiredFileCount;
            }
            set
            {
                m_lngVssRequiredFileCount = value;
            }

        }

        public long VssFileCopyDoneCount
        {
            get
            {
                return m_lngVssCopyDoneCount;
            }
            set
            {
                m_lngVssCopyDoneCount = value;
            }

        }

        public long VssFileCopyErrorCount
        {
            get
            {
                return m_lngVssCopyErrorCount;
            }
            set
            {
                m_lngVssCopyErrorCount = value;
            }

        }

        public bool VssOpenFileBackupStarted
        {
            get
            {
                return m_bOpenFileBackupStarted;
            }
            set
            {
                m_bOpenFileBackupStarted = value;
            }

        }

        public bool VssOpenFileBackupFinished
        {
            get
            {
                return m_bOpenFileBackupFinished;
            }
            set
            {
                m_bOpenFileBackupFinished = value;
            }

        }

        public long VssFileProcessCount
        {
            get
            {
                return m_lngVssFileProcessCount;
            }
            set
            {
                m_lngVssFileProcessCount = value;
            }

        }

        public void DecrementVssFileProcessCount()
        {
            // The guard keeps the count from going negative if more files are finished than were
            // counted.
            if (m_lngVssFileProcessCount > 0)
            {
                m_lngVssFileProcessCount--;
            }
        }

        public void IncrementVssRequiredFileCount()
        {
            m_lngVssRequiredFileCount++;
            m_lngVssFileProcessCount++;
            m_lngVSSFileIndex++;
        }

        public void IncrementVssFileCopyDoneCount()
        {
            m_lngVssCopyDoneCount++;
        }

        public void IncrementVssFileCopyErrorCount()
        {
            m_lngVssCopyErrorCount++;
        }

        public long VSSFileIndex
        {
            get
            {
                return m_lngVSSFileIndex;
            }
            set
            {
                m_lngVSSFileIndex = value;
            }
        }

        public void IncrementFilesNotPrepared()
        {
            mlngFilesNotPrepared++;
            mlngBatchFilesProcessed++;
        }
        public void IncrementFilesPrepared()
        {
            mlngFilesPrepared++;
            mlngBatchFilesProcessed++;
        }

        public void IncrementFilesLoaded()
        {
            mlngLoadedCount++;
        }


        public void DecrementFilesLoaded()
        {
            // Floors at zero, like DecrementVssFileProcessCount.
            if (mlngLoadedCount > 0)
            {
                mlngLoadedCount--;
            }
        }


        /* Open file Backup support routines */

        public void AddFileToVSSCollection(cFile fitem)
        {
            try
            {
                // When the collection is empty the key check is skipped. Otherwise a file whose
                // original name is already present is ignored, and the first cFile stored under
                // that name is kept.
                if (mColOpenFiles.Count > 0)
                {
                    if (!mColOpenFiles.ContainsKey(fitem.OriginalName))
                    {
                        mColOpenFiles.Add(fitem.OriginalName, fitem);
                    }
                }
                else
                {
                    mColOpenFiles.Add(fitem.OriginalName, fitem);
                }
            }
            catch (Exception ex)
            {
                System.IO.StreamWriter sw;
                // A null item or a null OriginalName ends up here, and the failure is appended to
                // a fixed log file instead of reaching the caller.
                sw = new System.IO.StreamWriter(@"C:\vss.log", true);
                sw.WriteLine("Error in AddFileToVSSCollection(), excp: " + ex.Message);
                sw.Close();
            }
        }

        //called between vss single set backups
        public void ResetVssCollection()
        {
            // Clears only the dictionary; none of the counters are reset here.
            mColOpenFiles.Clear();
        }

        //check if cfile for original filename is in the vss collection
        public cFile CheckVSSCollection(cFile cfileitem)
        {
            try
            {
                cFile cfileresult;
                //if we have vss files and we find the item return it
                if (mColOpenFiles.Count > 0)
                {
                    if (mColOpenFiles.TryGetValue(cfileitem.OriginalName, out cfileresult))
                    {
                        // A file still waiting for its copy stays in the collection and the caller
                        // gets null, so the same name can be checked again later. A finished file
                        // is removed, so a second check for it returns null.
                        if (cfileresult.VssBackupFinished == true)
                        {
                            if (mColOpenFiles.Remove(cfileitem.OriginalName))
                            {
                                return cfileresult;
                            }
                        }
                    }
                }
                return null; //if no vss files exist (or the vss file is not in the collection)
            }
            catch (Exception ex)
            {
                System.IO.StreamWriter sw;
                sw = new System.IO.StreamWriter(@"C:\vss.log", true);
                sw.WriteLine("Error in CheckVssCollection(), excp: " + ex.Message);
                sw.Close();
                return null;
            }
        }


        //build the VSSopenFilelist for all the remaining files that need backing up
        public Dictionary<string, cFile> VSSOpenFilesList()
        {
            try
            {                
                // Built fresh on each call, but it holds the same cFile objects as mColOpenFiles,
                // so changes made by UpdateVssOpenFileList show up in both.
                Dictionary<string, cFile> cDictOpenFiles= new Dictionary<string, cFile>();
                if (mColOpenFiles.Count > 0)
                {     
                    foreach (KeyValuePair<string, cFile> entry in mColOpenFiles)
                    {
                        cFile cfileitem = entry.Value;
                        // A file is listed only if its preparation is not finished, a copy is
                        // required and the copy is not yet finished.
                        if (cfileitem.PrepFinished == false)
                        {
                            if ((cfileitem.VssBackupRequired == true) && (cfileitem.VssBackupFinished == false))
                            {
                                cDictOpenFiles.Add(cfileitem.OriginalName, cfileitem);
                            }
                        }
                    }
                }
                return cDictOpenFiles;
            }
            catch (Exception ex)
            {
                System.IO.StreamWriter sw;
                sw = new System.IO.StreamWriter(@"C:\vss.log", true);
                sw.WriteLine("Error in VSSOpenFilesList(), excp: " + ex.Message);
                sw.Close();
                // Null is returned on failure, which differs from the empty dictionary returned
                // when no file qualifies.
                return null;
            }
        }

        //using a VSSOpenFilesList - update the VssOpenFilesCollection
        public void UpdateVssOpenFileList(Dictionary<string,cFile> vssOpenFiles)
        {
            try
            {
                cFile cfileitem;
                // If an exception stops the loop, entries already visited keep their updates and
                // the rest are left unchanged.
                foreach (KeyValuePair<string, cFile> entry in vssOpenFiles)
                {
                    cfileitem = entry.Value;
                    cfileitem.VssBackupFinished = true;
                    //this item has finished its processing
                    cfileitem.InProgress = false;
                    //this item has finished its processing; it has no time to start compression
                    cfileitem.CompressComplete = false;

                    //set the process counters
                    DecrementVssFileProcessCount();  //decrement the number files left to process via backup
                    // File.Exists returns false for a null or empty path, so a file without a
                    // VssBackupFile is counted as an error.
                    if (System.IO.File.Exists(cfileitem.VssBackupFile) == true)
                    {
                        IncrementVssFileCopyDoneCount();
                    }
                    else
                    {
                        //the vss copy of this file is missing; record it as an error file for this backup set
                        IncrementVssFileCopyErrorCount();  //holds count of vss errors
                        // Marking the file prepared and finished with an error keeps
                        // VSSOpenFilesList from listing it again. IncrementFilesNotPrepared also
                        // raises BatchFilesProcessed.
                        cfileitem.BackupStatus = constants.RBS_PREPARED;
                        IncrementFilesNotPrepared();
                        cfileitem.PrepFinished = true;
                        cfileitem.ErrorNumber = 528;
                        cfileitem.ErrorString = "VSS Open File Backup Failed";
                    }
                }
            }
            catch (Exception ex)
            {
                System.IO.StreamWriter sw;
                sw = new System.IO.StreamWriter(@"C:\vss.log", true);
                sw.WriteLine("Error in UpdateVssOpenFileList(), excp: " + ex.Message);
                sw.Close();
            }
        }


    }
}
