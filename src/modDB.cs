/*
 * Keeps each backup set's catalog of stored files in a database reached through OLE DB. The
 * constructor reads the connection settings from the registry and opens one connection, and any
 * failure only leaves IsDBOpen false with the message in LastError. Every query goes through
 * Command. AppendCatalog records each stored file and keeps that file's Patch row in step with it.
 * UpdateCatalogPrepSize later fills in the prepared size for a store name. IsFileModified compares
 * a file's current last write time with its newest catalog row.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.IO;
using Microsoft.Win32;
using ScanLibrary;

namespace DBModule
{
    /// <summary>
    /// The catalog database of the backup sets, opened from the same settings as
    /// ScanEngine.InitiateConnection. Values always travel as parameters.
    /// </summary>
    public class modDB
    {
        /// <summary>
        /// The single connection that every Command shares; it stays open between calls until
        /// CloseDB.
        /// </summary>
        private OleDbConnection oleDB = new OleDbConnection();

        public string SecureKey { get; set; }
        public long SetID { get; set; }
        public int EncryptMethod { get; set; }
        public string Extension { get; set; }
        public string Version { get; set; }
        public string SessionLog { get; set; }
        public string ExchTempFolder { get; set; }
        public long FilesSelected { get; set; }
        public long BytesSelected { get; set; }
        public long FilesPrepared { get; set; }
        public long FilesNotPrepared { get; set; }
        public long TotalBytesPrepared { get; set; }
        public bool IsDBOpen { get; private set; }
        public string LastError { get; private set; }
        public string SkipReason { get; private set; }

        public modDB()
        {
            try
            {
                RegistryKey hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FennoVik, Inc.\Remote Backup\Settings");
                if (hKLMSub == null)
                {
                    // The Wow6432Node path is where a 32-bit installer's HKLM\SOFTWARE keys appear
                    // on 64-bit Windows. If neither key exists, hKLMSub stays null and the next
                    // line throws, which the catch turns into LastError.
                    hKLMSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FennoVik, Inc.\Remote Backup\Settings");
                }
                string sDBUser = Convert.ToString(hKLMSub.GetValue("DBUser"));
                // DBType 1 selects SQL Server through SQLOLEDB; any other value, such as 0, uses
                // the backup.mdb file in the ClientDB folder through Jet.
                if (Convert.ToInt32(hKLMSub.GetValue("DBType")) == 1)
                {
                    // An empty DBUser switches to Windows integrated security; otherwise the user
                    // and DBPass go into the connection string.
                    oleDB.ConnectionString = "Provider=SQLOLEDB;Data Source=" + hKLMSub.GetValue("DBServer") + ";Initial Catalog=" + hKLMSub.GetValue("DBName") + ";"
                        + (sDBUser != "" ? "UserId=" + sDBUser + ";Password=" + hKLMSub.GetValue("DBPass") + ";" : "Integrated Security=SSPI;");
                }
                else
                {
                    oleDB.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + ScanEngine.AppendBS(Convert.ToString(hKLMSub.GetValue("ClientDB"))) + "backup.mdb";
                }
                oleDB.Open();
                // This is reached only after Open succeeds, so IsDBOpen stays false whenever the
                // catch runs.
                IsDBOpen = true;
            }
            catch (Exception excp)
            {
                LastError = excp.Message;
            }
        }

        /// <summary>
        /// Opens the connection again when CloseDB has closed it.
        /// </summary>
        private OleDbCommand Command(string strSql, params object[] values)
        {
            if (oleDB.State != System.Data.ConnectionState.Open)
            {
                oleDB.Open();
            }
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = oleDB;
            cmd.CommandText = strSql;
            // OLE DB placeholders are positional: the "?" name is ignored, and values bind to the
            // '?' marks in the order they are passed.
            foreach (object value in values)
            {
                cmd.Parameters.AddWithValue("?", value);
            }
            return cmd;
        }

        public ArrayList GetGlobalFilters()
        {
            ArrayList filters = new ArrayList();
            // This method has no catch, unlike the others, so a database error reaches the caller.
            OleDbDataReader rdr = Command("SELECT Pattern FROM GlobalFilters;").ExecuteReader();
            while (rdr.Read())
            {
                filters.Add(rdr.GetString(0));
            }
            rdr.Close();
            return filters;
        }

        /// <summary>
        /// Adds the set's catalog row. Patch type 1 gives the file a fresh Patch row for its new
        /// base, pointing at that catalog row; patch type 2 counts one more patch on it.
        /// </summary>
        public bool AppendCatalog(string strFileName, string strStoreName, string strComment, DateTime dtLastWrite, string strPluginName, string strDepFolder, string strBackupStamp,
            string strBasePatchName, long lngPatchCount, long lngBaseRes, int intPatchType, string strTargetFile, string strSubFolder)
        {
            try
            {
                // LastWrite is stored as round-trip "o" text so that IsFileModified can compare it
                // as a string in the same format.
                Command("INSERT INTO [Catalog] (SetNameID, FileName, StoreName, Comment, LastWrite, PluginName, DepFolder, BackupStamp, BasePatchName, PatchCount, BaseRes, PatchType, TargetFile, SubFolder) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);",
                    SetID, strFileName, strStoreName, strComment, dtLastWrite.ToString("o"), strPluginName, strDepFolder, strBackupStamp, strBasePatchName, lngPatchCount, lngBaseRes, intPatchType, strTargetFile, strSubFolder).ExecuteNonQuery();
                if (intPatchType == 1)
                {
                    // Deleting first keeps at most one Patch row per file and set.
                    Command("DELETE FROM Patch WHERE FileName = ? AND SetNameID = ?;", strFileName, SetID).ExecuteNonQuery();
                    // The Patch row takes the set's highest Catalog ID. SetID is bound twice, once
                    // as a column value and once for the WHERE, because each '?' needs its own
                    // value.
                    Command("INSERT INTO Patch (FileName, SetNameID, CatalogID, BasePatchName, PatchCount) SELECT ?, ?, MAX(ID), ?, 0 FROM [Catalog] WHERE SetNameID = ?;",
                        strFileName, SetID, strBasePatchName, SetID).ExecuteNonQuery();
                }
                else if (intPatchType == 2)
                {
                    // If the file has no Patch row, nothing is updated and the method still
                    // returns true. Patch types other than 1 and 2 only add the catalog row.
                    Command("UPDATE Patch SET PatchCount = PatchCount + 1 WHERE FileName = ? AND SetNameID = ?;", strFileName, SetID).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception excp)
            {
                LastError = excp.Message;
                return false;
            }
        }

        public bool UpdateCatalogPrepSize(string strStoreName, long lngPrepSize, int intEncryptMethod, int intResult)
        {
            try
            {
                // ExecuteNonQuery returns the number of affected rows. Zero means no row of this
                // set has that store name; several matching rows are all updated.
                if (Command("UPDATE [Catalog] SET PrepSize = ?, EncryptMethod = ?, PrepResult = ? WHERE StoreName = ? AND SetNameID = ?;",
                    lngPrepSize, intEncryptMethod, intResult, strStoreName, SetID).ExecuteNonQuery() > 0)
                {
                    return true;
                }
                LastError = "No catalog row has the store name " + strStoreName;
            }
            catch (Exception excp)
            {
                LastError = excp.Message;
            }
            return false;
        }

        /// <summary>
        /// True when the set has no catalog row for the file or the newest one holds another last
        /// write time. An error gives false with SkipReason "ERROR".
        /// </summary>
        public bool IsFileModified(string strFileName)
        {
            try
            {
                // Descending ID order makes the first row read the newest entry for the file.
                OleDbDataReader rdr = Command("SELECT LastWrite FROM [Catalog] WHERE FileName = ? AND SetNameID = ? ORDER BY ID DESC;", strFileName, SetID).ExecuteReader();
                // The file's current local last write time, in the same "o" format, is compared as
                // text. A missing row or any difference, even in fractions of a second, counts as
                // modified.
                if (!rdr.Read() || rdr.GetString(0) != new FileInfo(strFileName).LastWriteTime.ToString("o"))
                {
                    return true;
                }
                // SkipReason is set only on the false paths, so after a true result it still holds
                // the value from an earlier call.
                SkipReason = "File Not Modified";
                return false;
            }
            catch (Exception excp)
            {
                LastError = excp.Message;
                SkipReason = "ERROR";
                return false;
            }
        }

        public void CloseDB()
        {
            oleDB.Close();
        }
    }
}
