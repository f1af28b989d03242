using ScanLibrary;

namespace rbstam
{
    public class rbmiscClass
    {
        /// <summary>
        /// The CRC-16 of the text in hex, through the Stamin32 routines that ScanEngine declares.
        /// </summary>
        public string CalculateCRC(ref string text)
        {
            return ScanEngine.DxHexStr(ScanEngine.DxCRC16CStr(text), 0);
        }
    }
}
