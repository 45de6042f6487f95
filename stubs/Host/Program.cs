/*
 * Stand-in for the scanning host application that loads GalviVo.dll: it does the host's part and
 * no more. It installs the English strings into the registry as the host's installer would, lists
 * the plug-ins, and shows a window whose client area holds the upload window above a 50-pixel bar
 * with the host's buttons.
 * Usage: EDCHost.exe SERVICE [IMAGE ...]
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using COMClasse;
using GalviVo;
using Microsoft.Win32;

namespace EDCHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            InstallStrings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDCRes-GalviVo.xml"));

            CGalviVo sender = new CGalviVo();
            foreach (SNSPLUGININFO plugin in ListPlugins(sender))
                Console.WriteLine("Plug-in: {0} - {1}", plugin.snsName, plugin.snsDesciption);

            HostBag bag = new HostBag(args.Length > 0 ? args[0] : "", args.Skip(1).Select(Path.GetFullPath).ToArray());
            HostForm form = new HostForm(sender);
            form.Show();
            sender.SetSite(form.HostSite);
            sender.Load(bag, null);
            form.UpdateBar();
            Application.Run(form);
        }

        /// <summary>
        /// Puts the strings of EDCRes-GalviVo.xml into the registry key that LocalConfigurationManager reads.
        /// </summary>
        public static void InstallStrings(string xmlPath)
        {
            using (RegistryKey resources = Registry.LocalMachine.CreateSubKey(LocalConfigurationManager.edcResourceKey))
            using (RegistryKey language = resources.CreateSubKey("English"))
            using (RegistryKey strings = language.CreateSubKey(new LocalConfigurationManager().m_sModuleName))
            {
                resources.SetValue(LocalConfigurationManager.edcLangValue, "English");
                resources.SetValue(LocalConfigurationManager.edcLangCodeValue, "en");
                language.SetValue("", "en");
                language.SetValue(LocalConfigurationManager.edcRTLValue, 0);
                foreach (XElement text in XDocument.Load(xmlPath).Root.Elements("String"))
                    strings.SetValue(LocalString.STRING_INI_PREFIX + text.Attribute("id").Value, text.Value);
            }
        }

        /// <summary>
        /// Enumerates the plug-ins into a buffer of the host's own.
        /// </summary>
        public static SNSPLUGININFO[] ListPlugins(ISNSPluginEnumerator enumerator)
        {
            IntPtr item = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SNSPLUGININFO)));
            try
            {
                Marshal.StructureToPtr(new SNSPLUGININFO(), item, false);
                enumerator.StartEnumeration();
                var plugins = new System.Collections.Generic.List<SNSPLUGININFO>();
                while (enumerator.Enumerate(item) == 1)
                    plugins.Add((SNSPLUGININFO)Marshal.PtrToStructure(item, typeof(SNSPLUGININFO)));
                return plugins.ToArray();
            }
            finally
            {
                Marshal.FreeHGlobal(item);
            }
        }

        /// <summary>
        /// Asks one command's state and, with textf other than NONE, its text.
        /// </summary>
        public static uint QueryStatus(IOleCommandTarget target, uint cmdID, uint textf, int cwBuf, out uint flags, out string text)
        {
            OLECMD[] cmds = { new OLECMD { cmdID = cmdID } };
            IntPtr buffer = IntPtr.Zero;
            text = null;
            if (textf != OLECMDTEXTF.OLECMDTEXTF_NONE)
            {
                buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OLECMDTEXT)) + cwBuf * 2);
                Marshal.StructureToPtr(new OLECMDTEXT { cmdtextf = textf, cwBuf = (uint)cwBuf }, buffer, false);
            }
            try
            {
                Guid group = Guid.Empty;
                uint hResult = target.QueryStatus(ref group, 1, cmds, buffer);
                if (buffer != IntPtr.Zero)
                {
                    int actual = Marshal.ReadInt32(buffer, (int)Marshal.OffsetOf(typeof(OLECMDTEXT), "cwActual"));
                    IntPtr chars = buffer + (int)Marshal.OffsetOf(typeof(OLECMDTEXT), "rgwz");
                    text = Marshal.PtrToStringUni(chars, Math.Min(actual, cwBuf)).TrimEnd('\0');
                }
                flags = cmds[0].cmdf;
                return hResult;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
