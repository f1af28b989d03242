/*
 * Checks and cleans file names and clears a file's archive attribute. ContainsUnicodeCharacter and
 * ReplacedUnicodeFilename apply the same rule: any character above code 255, or one of \ / : * ? "
 * < > |. A name that the first method flags comes back from the second with each such character
 * changed to an underscore. ResetArchive reports failures through clsLog instead of throwing.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using Microsoft.VisualBasic;

namespace ScanLibrary
{
    public class General
    {
        /// <summary>
        /// These values match the LogType branches in clsLog.WriteLog: 0 selects the session log,
        /// and 1 falls into the backup-log branch.
        /// </summary>
        private const int SESSION_LOG = 0;
        private const int BACKUP_LOG = 1;
        private string strLastError;

        public string LastError
        {
            get
            {
                return strLastError;
            }
            set
            {
                strLastError = value;
            }
        }

        /// <summary>
        /// Clears only the Archive bit and keeps every other attribute. A missing file is not an
        /// error and still returns true; any exception is written to the backup log at level 1 and
        /// returns false.
        /// </summary>
        public bool ResetArchive(string Filename)
        {
            try
            {
                FileInfo m_fileInfo = new FileInfo(Filename);
                if (m_fileInfo.Exists)
                {
                    FileAttributes attributes = m_fileInfo.Attributes;
                    FileAttributes attrib = attributes & ~FileAttributes.Archive;
                    m_fileInfo.Attributes = attrib;
                }
                return true;
            }
            catch (Exception e)
            {
                clsLog.WriteLog(e.Message + "in ResetArchive()", 1, BACKUP_LOG);
                return false;
            }

        }

        /// <summary>
        /// Returns on the first offending character, so "a:b" gives true at index 1; a null input
        /// throws from ToCharArray, since nothing here catches it.
        /// </summary>
        public bool ContainsUnicodeCharacter(string input)
        {

            char[] buffer = input.ToCharArray();

            foreach (char c in buffer)
            {
                if (c > 255)
                {
                    return true;
                }
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Maps each character to exactly one character, so the result has the same length as the
        /// input: "a?b" becomes "a_b". Any exception, including one from a null input, yields an
        /// empty string.
        /// </summary>
        public string ReplacedUnicodeFilename(string input)
        {
            int nCount;
            int nNewString;
            char[] sNewString;
            char pChar;
            char[] buffer;
            try
            {
                nCount = Strings.Len(input);
                nNewString = 0;
                sNewString = new char[nCount];
                pChar = '_';
                buffer = input.ToCharArray();

                foreach (char c in buffer)
                {

                    if (c > 255)
                    {
                        sNewString[nNewString] = pChar;
                        nNewString++;
                    }
                    else if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    {
                        sNewString[nNewString] = pChar;
                        nNewString++;
                    }
                    else
                    {

                        sNewString[nNewString] = c;
                        nNewString++;

                    }
                }
                string result = new string(sNewString);
                return result;
            }
            catch (Exception)
            {
                return "";
            }

        }
    }
}
