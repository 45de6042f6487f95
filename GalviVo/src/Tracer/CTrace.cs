using System.Runtime.InteropServices;
using System.Text;

namespace Tracer
{
    /// <summary>
    /// Reads integer settings from GalviVoLogger.ini; a relative file name is looked up in the
    /// Windows directory.
    /// </summary>
    public class CTrace
    {
        /// <summary>
        /// 섹션을 가져옵니다.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public int IniReadValue(string Section, string Key)
        {
            int readint = 0;
            StringBuilder buffer = new StringBuilder(255);

            GetPrivateProfileString(Section, Key, "", buffer, 255, "GalviVoLogger.ini");
            // A missing key or non-numeric text leaves the result at 0.
            int.TryParse(buffer.ToString(), out readint);
            return readint;
        }
    }
}
