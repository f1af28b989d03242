namespace ScanLibrary
{
    class constants
    {

        /// <summary>
        /// Given to files whose snapshot copy failed in cPrepSet.UpdateVssOpenFileList.
        /// </summary>
        public const int RBS_PREPARED = 4; //Archive item was prepared, but not compressed
    }
}
