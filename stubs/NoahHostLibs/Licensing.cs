// Stand-ins for the licence-file protection library and for the client of the maker's licence
// server. Neither can be had here: the licence-file library refuses every licence file and the
// licence server refuses every request.
using System;
using System.IO;

namespace LicenseProtection
{
    /// <summary>
    /// The licence-file library. Its calls return the library's result codes: 1 is success,
    /// 15 a missing file, 33 a corrupt licence file, 18 an invalid handle.
    /// </summary>
    public static class LicenseFile
    {
        public const int ERR_FILE_MISSING = 15;
        public const int ERR_INVALID_LFHANDLE = 18;
        public const int ERR_CORRUPT_LICENSE_FILE = 33;

        public static int Open(string path, out int handle)
        {
            handle = 0;
            return File.Exists(path) ? ERR_CORRUPT_LICENSE_FILE : ERR_FILE_MISSING;
        }

        public static int GetNumber(int handle, int variable, out int value)
        {
            value = 0;
            return ERR_INVALID_LFHANDLE;
        }

        public static int GetText(int handle, int variable, out string value)
        {
            value = null;
            return ERR_INVALID_LFHANDLE;
        }

        public static int GetDate(int handle, int variable, out DateTime value)
        {
            value = DateTime.MinValue;
            return ERR_INVALID_LFHANDLE;
        }

        public static int SetDate(int handle, int variable, DateTime value)
        {
            return ERR_INVALID_LFHANDLE;
        }

        public static int Close(int handle)
        {
            return ERR_INVALID_LFHANDLE;
        }
    }
}

namespace NoahDataObjects
{
    /// <summary>
    /// Client of the licence server. The stand-in always refuses: not OK, no expiry date.
    /// </summary>
    public class Operating
    {
        /// <summary>Status 5: the licence is blocked.</summary>
        private const int Blocked = 5;

        public void GetStatus(int serialNumber)
        {
        }

        public bool IsOK()
        {
            return false;
        }

        public int RecordStatus()
        {
            return Blocked;
        }

        public DateTime? WSIExipreDate()
        {
            return null;
        }

        public bool ForceUpdateWSIExpireDate()
        {
            return false;
        }
    }
}
