using System.Linq;

namespace ScanLibrary
{
    /// <summary>
    /// One plugin backup item; the first group of properties is filled from stored set data, the
    /// second is state kept during the backup.
    /// </summary>
    class cPluginItem
    {

        //what does the database contain
        public int SetID { get; set; }
        public string ItemName { get; set; }
        public string BackupType { get; set; }
        public string DependentFolder { get; set; }
        public string PluginName { get; set; }
        public string PluginExt { get; set; }
        public string FilePath { get; set; }

        //added internally
        public string SetName { get; set; }
        public string FullBackupStamp { get; set; }
        public bool BackupStarted { get; set; }
        public bool BackupFinished { get; set; }
        public bool BackupSucessful { get; set; }
        public string Error { get; set; }
        public string IncrementComponent { get; set; }
        public string PluginBackupType { get; set; }
        public string FileName { get; set; }
        public string WriterId { get; set; }
        public string LogSN { get; set; }

        /// <summary>
        /// Fills the same fields as the constructor except WriterId and FullBackupStamp, which keep
        /// their existing values.
        /// </summary>
        public void AddSQLItem(long lngSetId, string sItem, string sBkpType, string sDepFolder, string sPluginType, 
            string sPluginExt, string strIncrLst, string sBackupType, string sFilePath, string strFile)
        {
            //array the mssql entries
            this.SetID = (int)lngSetId;
            this.ItemName = sItem;
            this.BackupType = sBkpType;
            this.DependentFolder = sDepFolder;
            this.PluginName = sPluginType;
            this.PluginExt = sPluginExt;
            this.FilePath = sFilePath;
            //get also the names of the other files associated with the plugin (current sqlitem) 
            //from a (strIncrLst) list of names stored per plugin entry        
            this.IncrementComponent = strIncrLst;
            //array internally
            this.PluginBackupType = sBackupType;
            this.BackupStarted = false;
            this.FileName = strFile; //internal name file

        }


        //Also currently used to populate selected entries for the remaining selected plugin list
        //when a plugin backupsession has to be continued
        public cPluginItem(long lngSetId, string sItem, string sBkpType, string sDepFolder, string sPluginType,
            string sPluginExt, string strIncrLst, string sBackupType, string sFilePath,
            string strFile, string strWriterId, string strFullBackupStamp)
        {
            //array the mssql entries
            this.SetID = (int)lngSetId;
            this.ItemName = sItem;
            this.BackupType = sBkpType;
            this.DependentFolder = sDepFolder;
            this.PluginName = sPluginType;
            this.PluginExt = sPluginExt;
            this.FilePath = sFilePath;
            //get also the names of the other files associated with the plugin (current sqlitem) 
            //from a (strIncrLst) list of names stored per plugin entry        
            this.IncrementComponent = strIncrLst;
            //array internally
            this.PluginBackupType = sBackupType;
            this.BackupStarted = false;
            this.FileName = strFile; //internal name file
            this.WriterId = strWriterId; //vss writer guid, if this is not set then it means no Vss writer is being used; 
            this.FullBackupStamp = strFullBackupStamp; //for MSSQL differential and transaction log backups -> new field in sets table
        }


    
    }
}
