using System.Runtime.InteropServices;
using System.Text;
using System.Management;
using Microsoft.Win32;
using System;
using COMClasse;
namespace GalviVo
{
/// <summary>
/// A class with ready to use functions for getting localized strings from the registry
/// </summary>
	public class LocalConfigurationManager
	{
		/// <summary>
		/// MAX_PATH is declared for path buffers but nothing in this class reads it.
		/// </summary>
		public const int MAX_PATH = 260;
		/// <summary>
		/// SSMUI_CHAR_LANGS is 8, so the language buffer holds 8 * 256 = 2048 characters.
		/// </summary>
		public const int MAX_LANGS = (SSMUI_CHAR_LANGS*256);
		public const int SSMUI_CHAR_LANGS = 8;
		public const string RESOURCE_XML_PREFIX = "EDCRes-";
		public const string EDC_SENDER_MODULE = "GalviVo.dll";
		public const string edcResourceKey = "Software\\Quavilor\\Easy Document Creator\\Resources";
		public const string edcLangValue = "CurrentLanguage";
		public const string edcLangCodeValue = "CurrentLangCode";
		public const string edcRTLValue = "RTL";
		//
		public string m_sModuleName;
		public string m_sLang;
        public string m_sLangCode;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern uint GetModuleFileName(IntPtr hModule,[MarshalAs(UnmanagedType.LPWStr)]string lpFilename,uint nSize);

        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern string PathFindFileName([MarshalAs(UnmanagedType.LPWStr)]string pPath);

        [DllImport("SSMUIDLL.dll", CharSet = CharSet.Auto, EntryPoint= "GetPreferredUILanguagesListW")]
        public static extern uint GetPreferredUILanguagesListW(uint dwFlags, 
            [MarshalAs(UnmanagedType.LPWStr)] string pwszLanguagesBuffer);

		public LocalConfigurationManager(){
			// The name built here is "EDCRes-GalviVo.dll", which the next line turns into
			// "EDCRes-GalviVo.xml".
			m_sModuleName = RESOURCE_XML_PREFIX+EDC_SENDER_MODULE;
			// The name must end in ".xml" because it is used as the last part of the registry
			// subkey path in GetString.
			m_sModuleName = m_sModuleName.Replace(".dll",".xml");
		}
		/// <summary>
		/// Gets in s_lang the current language for this configuration manager.
		/// </summary>
		/// <param name="s_lang">The language desired returned, ie: "English".</param>
		/// <param name="rkEDCRes">The localized resources key for EDC.</param>
		public void GetCurrentLanguage(ref string s_lang, RegistryKey rkEDCRes){
			// s_lang keeps "English" only until one of the registry fallbacks overwrites it.
			s_lang="English";
            //http://msdn.microsoft.com/en-us/library/dd318136(VS.85).aspx
            string pwszLanguagesBuffer = new string('\0', MAX_LANGS);
            try {
                // The list is read as colon-separated codes, with each code followed by ':'. A
                // return of zero means nothing was written, so the loop is skipped and the
                // registry values are used.
                uint brt = GetPreferredUILanguagesListW(SSMUI_CHAR_LANGS, pwszLanguagesBuffer);
                if (brt != 0) {
                    int idxStop = -1;
                    int idxStart = 0;
                    idxStop = pwszLanguagesBuffer.IndexOf(':');
                    // The test is "> 0" rather than ">= 0", so a buffer that starts with ':' ends
                    // the scan at once.
                    while (idxStop > 0) {
                        string local = pwszLanguagesBuffer.Substring(idxStart, idxStop - idxStart);
                        if (local.Length > 0) {
                            string[] sSubLocalKeys = rkEDCRes.GetSubKeyNames();
                            foreach (string sKey in sSubLocalKeys) {
                                RegistryKey langKey = rkEDCRes.OpenSubKey(sKey);
                                // The default value of each language subkey holds its code. A
                                // subkey with no default value makes ToString throw, which sends
                                // control to the catch fallback.
                                if (local == langKey.GetValue("").ToString()) {
                                    m_sLang = s_lang = sKey;
                                    m_sLangCode = local;
                                    // The first preferred code that matches a registered language
                                    // wins, so the order of the preferred list decides the
                                    // language.
                                    return;
                                }
                            }
                        }
                        // idxStart moves just past the colon that was found. When no more colons
                        // remain, IndexOf returns -1 and the loop ends.
                        idxStop = pwszLanguagesBuffer.IndexOf(':', idxStart = idxStop + 1);
                    }
                }
                // This is reached when no preferred code matches a registered subkey. If
                // CurrentLanguage or CurrentLangCode is missing, ToString throws here.
                m_sLang = s_lang = rkEDCRes.GetValue(edcLangValue).ToString();
                m_sLangCode = rkEDCRes.GetValue(edcLangCodeValue).ToString();
            }
            catch (Exception) {
                // The catch block repeats the same reads, so a missing value here throws out of
                // GetCurrentLanguage.
                m_sLang = s_lang = rkEDCRes.GetValue(edcLangValue).ToString();
                m_sLangCode = rkEDCRes.GetValue(edcLangCodeValue).ToString();
            }
        }
		public void GetCurrentLangCode(ref string s_code){
			// m_sLangCode is null until GetCurrentLanguage has run, so calling this first throws.
			if(m_sLangCode.Length > 0){
				s_code = m_sLangCode;
			}
		}
        /// <summary>
        /// Gets the RTL value of the current lang set in the configurationManager
        /// </summary>
        /// <param name="rkEDCRes">The localized language resource registry branch</param>
        /// <returns>1 if RTL is on, 0 if RTL is off</returns>
        public int GetRTL(RegistryKey rkEDCRes) {
            // The value stays -1 only if the language name is empty. Otherwise a missing RTL value
            // converts to 0.
            int nRTL = -1;
            string currentLang = "English";
            GetCurrentLanguage(ref currentLang, rkEDCRes);
            if (currentLang.Length > 0) {
                RegistryKey key = rkEDCRes.OpenSubKey(currentLang);
                nRTL = Convert.ToInt32(key.GetValue(edcRTLValue));
            }
            return nRTL;
        }
        /// <summary>
        /// Gets the resource in the current language for the specific resource id.
        /// </summary>
        /// <param name="s_id">The key of the resource we want so we can look in the registry. The key can be created with the StringToId function.</param>
        /// <param name="s_out">The return parameter. s_out will be "" if s_id isn't found as a key in the Registry</param>
        public bool GetString(string s_id, ref string s_out) {
            bool bRet = false;
            RegistryKey hklm = Registry.LocalMachine;
            string s_lang = "English";
            string s_edcRes = edcResourceKey;
            RegistryKey rkEDCRes;
            // The language is looked up only once per instance, and later calls reuse m_sLang.
            // LocalString builds a new instance on every call, so it looks the language up each
            // time.
            if (m_sLang == null) {
                rkEDCRes = hklm.OpenSubKey(edcResourceKey);
                GetCurrentLanguage(ref s_lang, rkEDCRes);
            }
            else {
                s_lang = m_sLang;
            }
            s_lang += '\\';
            s_lang += m_sModuleName;
            s_edcRes += '\\';
            s_edcRes += s_lang;
            // The path is Resources\<language>\EDCRes-GalviVo.xml. If that subkey is missing,
            // key is null and GetValue throws.
            RegistryKey key = hklm.OpenSubKey(s_edcRes);
            object objValue = key.GetValue(s_id);
            var sValue = objValue as string;
            if (sValue != null) {
                s_out = sValue;
                bRet = true;
            }
            else {
                // A multi-string (REG_MULTI_SZ) value comes back as string[]. Its parts are joined
                // with '\n', and the trailing '\n' is then removed.
                var ssValue = objValue as string[];
                if (ssValue != null) {
                    s_out = "";
                    // example: data in "w7" are several strings and we need to replace
                    // all '\r' with '\n'. Then we'll have a return value with '\n' chars so 
                    // the application ready can parse it well.
                    foreach (string sSubStr in ssValue) {
                        s_out = s_out + sSubStr;
                        s_out += '\n';
                    }
                    // An empty array still returns true, with s_out set to "".
                    if (s_out.Length > 0)
                        s_out = s_out.Substring(0, s_out.Length - 1);
                    bRet = true;
                }
            }
            return bRet;
        }
    }
/// <summary>
/// Class for getting the values for standard string id's, 
/// which don't follow the ModId-forFunction-lineIndex pattern.
/// </summary>
	public class LocalString {
        public const string STRING_INI_PREFIX = "String#";

		public LocalString(int nID,ref string s_out){
			LoadString(nID,ref s_out);
		}
		public bool LoadString(int nID,ref string s_out){
			LocalConfigurationManager lcm = new LocalConfigurationManager();
			// For example, nID 42 gives the value name "String#42".
			string sId = STRING_INI_PREFIX + nID.ToString();
			return lcm.GetString(sId,ref s_out);
		}
        /// <summary>
        /// Gets the resource string with the specified ID
        /// </summary>
        /// <param name="nID">The ID of the resource</param>
        /// <param name="s_default">The default returned value if the id string isn't found in the registry/</param>
        /// <returns></returns>
		public static string GetString(int nID, string s_default) {
            // s_default is returned whenever the value is missing or is neither a string nor a
            // multi-string.
            string s_out = s_default;
            string s_aux = "";
			LocalConfigurationManager lcm = new LocalConfigurationManager();
            string sId = STRING_INI_PREFIX + nID.ToString();
			if (lcm.GetString(sId,ref s_aux)){
                s_out = s_aux;
            }
            return s_out;
		}
	}
}
