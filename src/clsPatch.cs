/*
 * Carries the result of a lookup for a base patch: whether a matching record was found, plus its
 * base patch name, patch count and catalog ID. It only stores values; until they are set,
 * RecordExists is false, the count and ID are 0 and the name is null.
 */
namespace ScanLibrary
{
    class clsPatch
    {

        private bool bRecordExists;
        private string strBasePatchName;
        private long lngPatchCount;
        private long lngCatalogID;


        public bool RecordExists //Indicates is a record was found containing latest base sig file
        {
            get
            {
                return bRecordExists;
            }
            set
            {
                bRecordExists = value;
            }
        }

        public string BasePatchName
        {
            get
            {
                return strBasePatchName;
            }
            set
            {
                strBasePatchName = value;
            }

        }

        public long PatchCount
        {
            get
            {
                return lngPatchCount;
            }
            set
            {
                lngPatchCount = value;
            }

        }

        public long CatalogID
        {
            get
            {
                return lngCatalogID;
            }
            set
            {
                lngCatalogID = value;
            }

        }
    }
}
