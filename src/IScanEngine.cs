/*
 * Declares a COM dispatch interface of nine methods for file scanning, compression and encryption,
 * passing every argument, sizes and dates included, as a string.
 */
using Microsoft.VisualBasic;
using System.Data.OleDb;
using System.Runtime.InteropServices;

namespace ScanLibrary
{
    /// <summary>
    /// With InterfaceIsIDispatch, COM clients bind to members at run time through IDispatch, so
    /// this GUID identifies the interface and must stay fixed.
    /// </summary>
    [GuidAttribute("50DA4043-45E5-4fed-98F4-182A38609C59"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IScanEngine
    {
        /// <summary>
        /// Callers reach each method by its DispId, so these numbers must stay unique and unchanged
        /// when methods are added or reordered.
        /// </summary>
        [DispId(1)]
        void FInfo(string filename, string sourcefilename, string lastmodDate, string lastAccDate, string createdDate, string Filesize);
        [DispId(2)]
        void FScan(string filename, string sourcefilename);
        [DispId(3)]
        void FException(string filename, string sourcefilename, string lastmodDate, string lastAccDate, string createdDate, string excpmessage);
        [DispId(4)]
        void compressprogress(string fname, string processedbytes, string totalbytes);
        [DispId(5)]
        void compressexception(string fname, string compname, string moddate, string excpmessage);
        [DispId(6)]
        void compressfinished(string fname, string processedbytes, string totalbytes);
        [DispId(7)]
        void encProgress(string fname, string totalbytes);
        [DispId(8)]
        void encComplete(string fname, string storename, string totalbytes, string cbytes, string lastmoddate, string bUpdate);
        [DispId(9)]
        void encError(string fname, string compname, string moddate, string excepmessage);

    }
}
