using System;
using System.IO;
using LicenseProtection;
using NoahDataObjects;

namespace NoahWebIntegration
{
    /// <summary>
    /// Reads the WSI licence file Noah4WSI.lf through the licence-file library. Every call of the
    /// library is checked; any result other than PP_SUCCESS throws.
    /// </summary>
    public class WSILicenseManager
    {
        /// <summary>
        /// The folder that holds the licence file; by default the library's own folder.
        /// </summary>
        public static string lfPath = Path.GetDirectoryName(typeof(WSILicenseManager).Assembly.Location);

        private const string LicenseFileName = "Noah4WSI.lf";
        private const string DemoExpireType = "D";
        private int _handle;

        internal LicenseInfo licenseinfo { get; private set; }
        internal DateTime LastLicenseLoad { get; private set; }
        internal bool InitThrowlicenseexpired { get; private set; }
        internal bool IsDemoLicense { get; private set; }

        /// <summary>
        /// Opens the licence file and reads serial number, expiry type and expiry date. An expired
        /// licence throws with InitThrowlicenseexpired set; the file then stays open, so that
        /// SetExpireDate can renew it. With checkExpiry false the expiry is not checked.
        /// </summary>
        internal void Initialize(bool checkExpiry)
        {
            LastLicenseLoad = DateTime.Now;
            InitThrowlicenseexpired = false;
            licenseinfo = null;
            Check(LicenseFile.Open(Path.Combine(lfPath, LicenseFileName), out _handle), "open");
            int serial;
            string expireType;
            DateTime expireDate;
            Check(LicenseFile.GetNumber(_handle, (int)PP_VAR_NUM.VAR_SERIAL_NUM, out serial), "read the serial number");
            Check(LicenseFile.GetText(_handle, (int)PP_VAR_CHAR.VAR_EXPIRE_TYPE, out expireType), "read the expiry type");
            Check(LicenseFile.GetDate(_handle, (int)PP_VAR_DATE.VAR_EXP_DATE_HARD, out expireDate), "read the expiry date");
            IsDemoLicense = expireType == DemoExpireType;
            licenseinfo = new LicenseInfo { N3SerialNumber = serial.ToString(), SuspiciousExpireDate = expireDate };
            if (checkExpiry && expireDate < DateTime.Today)
            {
                InitThrowlicenseexpired = true;
                throw new ApplicationException(string.Format("WSI license expired {0:yyyy-MM-dd}", expireDate));
            }
        }

        internal void Uninitialize()
        {
            if (_handle != 0)
                LicenseFile.Close(_handle);
            _handle = 0;
        }

        internal void Reload()
        {
            Uninitialize();
            Initialize(true);
        }

        internal void SetExpireDate(DateTime expireDate)
        {
            Check(LicenseFile.SetDate(_handle, (int)PP_VAR_DATE.VAR_EXP_DATE_HARD, expireDate), "write the expiry date");
        }

        private static void Check(int result, string what)
        {
            if (result != PP_RET_CODE.PP_SUCCESS)
                throw new ApplicationException(string.Format("WSI license file: could not {0}, error {1}", what, result));
        }
    }
}
