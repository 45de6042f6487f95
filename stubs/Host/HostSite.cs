/*
 * Stand-in for the host's site and property bag, as the host hands them to GalviVo.dll.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using COMClasse;
using GalviVo;

namespace EDCHost
{
    /// <summary>
    /// The host's site: its window, and the sink of GalviVo's notifications.
    /// </summary>
    public class HostSite : IOleWindow, IEDCNotify
    {
        private Control m_window;

        public event Action Updated;
        public event Action<string, object> Changed;

        public HostSite(Control window)
        {
            m_window = window;
        }

        public uint GetWindow(ref IntPtr phwnd)
        {
            phwnd = m_window.Handle;
            return CGalviVo.NOERROR;
        }

        public uint ContextSensitiveHelp(bool fEnterMode)
        {
            return CGalviVo.E_NOTIMPL;
        }

        public uint OnChange(Guid guid, string property, ref object value)
        {
            if (Changed != null)
                Changed(property, value);
            return CGalviVo.NOERROR;
        }

        public uint OnNotify(IntPtr hWnd, uint property, ref object value)
        {
            if (property == CGalviVo.EDCNT_UPDATED && Updated != null)
                Updated();
            return CGalviVo.NOERROR;
        }
    }

    /// <summary>
    /// The host's property bag: the chosen service and files, and what GalviVo writes.
    /// </summary>
    public class HostBag : IPropertyBag, IEDCAdvice
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public object Sink;

        public HostBag(string share, string[] files)
        {
            Values[CGalviVo.EDCPR_BASE_SHARE] = share;
            Values[CGalviVo.EDCPR_LIST_FILE_ARRAY] = files;
        }

        public uint Read(string propertyName, ref object pVar, IntPtr pErrorLog)
        {
            lock (Values)
            {
                if (!Values.TryGetValue(propertyName, out pVar))
                    return CGalviVo.E_INVALIDARG;
            }
            return CGalviVo.NOERROR;
        }

        public uint Write(string propertyName, ref object pVar)
        {
            lock (Values)
                Values[propertyName] = pVar;
            if (propertyName == CGalviVo.EDCPR_SCAN_TOAST_MSG)
                Console.WriteLine("Toast: {0}", pVar);
            return CGalviVo.NOERROR;
        }

        public uint Advice(object pNotify, ref uint pdwID)
        {
            Sink = pNotify;
            pdwID = 1;
            return CGalviVo.NOERROR;
        }

        public uint Detach(uint dwID)
        {
            Sink = null;
            return CGalviVo.NOERROR;
        }
    }
}
