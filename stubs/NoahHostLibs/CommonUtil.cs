// Stand-in for the host's common utility library (HIMSA.Noah.CommonUtil): the host's logger, its
// installation folder and its version.
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace HIMSA.Noah.CommonUtil
{
    public static class NoahLog
    {
        public static readonly ILog l = LogManager.GetLogger("Noah");
    }

    public static class Util
    {
        /// <summary>
        /// The host's installation folder, where its libraries lie; the WSI schemas lie in its WSI folder.
        /// </summary>
        public static string GetNoah4InstallationPath()
        {
            return Path.GetDirectoryName(typeof(Util).Assembly.Location);
        }

        /// <summary>
        /// The host's version: this library's own assembly version.
        /// </summary>
        public static void GetNoahVersion(out int major, out int minor, out int build, out int revision, out string text)
        {
            Version v = typeof(Util).Assembly.GetName().Version;
            major = v.Major;
            minor = v.Minor;
            build = v.Build;
            revision = v.Revision;
            text = v.ToString();
        }
    }
}
