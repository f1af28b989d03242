/*
 * Declares entry points into two native libraries: one generates a binary patch between an
 * original and a modified file, and the other applies a patch to an original to produce an output
 * file. Each library has its own thread-mode, priority and running-status calls, and the generator
 * also exposes memory, speed and checksum settings.
 */
using System.Runtime.InteropServices;

namespace ScanLibrary
{
    public class bitbackup
    {
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgSetMaxMemoryUsage")]
        public static extern void PwgSetMaxMemoryUsage(long nMegabytes);
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgSetSpeedLevel")]
        public static extern void PwgSetSpeedLevel(long nSpeed);
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgEnableThreadMode")]
        public static extern void PwgEnableThreadMode(long bEnable);
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgEnableChecksum")]
        public static extern void PwgEnableChecksum(long bEnable);
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgSetThreadPriority")]
        public static extern long PwgSetThreadPriority(long nPriority);
        /// <summary>
        /// Arguments are the original file, then the modified file, then the path where the patch
        /// is written.
        /// </summary>
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgGeneratePatch")]
        public static extern long PwgGeneratePatch(string pszOriginalFilePath, string pszModifiedFilePath, string pszPatchFilePath);
        [DllImportAttribute("PWCE2G.DLL", EntryPoint = "PwgGetRunningStatus")]
        public static extern long PwgGetRunningStatus();


        [DllImportAttribute("PWCE2A.DLL", EntryPoint = "PwaEnableThreadMode")]
        public static extern void PwaEnableThreadMode(long bEnable);
        [DllImportAttribute("PWCE2A.DLL", EntryPoint = "PwaSetThreadPriority")]
        public static extern long PwaSetThreadPriority(long nPriority);
        /// <summary>
        /// The argument order differs from generation: the patch comes first, then the original,
        /// then the output path.
        /// </summary>
        [DllImportAttribute("PWCE2A.DLL", EntryPoint = "PwaApplyPatch")]
        public static extern long PwaApplyPatch(string pszPatchFilePath, string pszOriginalFilePath, string pszOutputFilePath);
        [DllImportAttribute("PWCE2A.DLL", EntryPoint = "PwaGetRunningStatus")]
        public static extern long PwaGetRunningStatus();

    }
}
