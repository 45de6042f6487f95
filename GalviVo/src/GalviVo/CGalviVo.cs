/*
 * Hosts an upload form inside a container window and connects it to the container's commands,
 * properties and notification sinks. SetSite takes the host's window handle, creates an
 * SNSUploadForm parented and sized to it, and registers the host as a notification sink. Load
 * attaches a property bag, registers this object with it, and from then on Read and Write are
 * passed to that bag, except for the title, which is answered here. Sinks added through Advice are
 * kept by cookie; OnChange relays base scale and range changes to them, and Refresh sends them an
 * update notice. QueryStatus and Exec drive the host's buttons from the form's state, and
 * StartEnumeration must run before Enumerate lists the upload plugins.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using COMClasse;
using Microsoft.Win32;
using System.Linq;
using Tracer;
using EasyDocumentCreator.SNS.Logger;
using System.Reflection;

namespace GalviVo
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FFDDCC1B-FF00-0000-0000-000000000006")]

    public class CGalviVo : COMClasse.IEDCNotify,
                              COMClasse.IEDCAdvice,
                              COMClasse.IOleWindow,
                              COMClasse.IObjectWithSite,
                              COMClasse.IPropertyBag,
                              COMClasse.IPersistPropertyBag,
                              COMClasse.IOleCommandTarget,
                              COMClasse.ISNSPluginEnumerator
    {
        /// <summary>
        /// Property-group identifiers compared in OnChange; only GUID_EDCPBase is acted on here,
        /// and CancelUpload sends its scale changes under this group.
        /// </summary>
        public static Guid GUID_EDCPBase  = new Guid("{0x00000000, 0x0000, 0x5542, {0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x68}}");
        public static Guid GUID_EDCPScan  = new Guid("{0x00000000, 0x0000, 0x5542, {0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x69}}");
        public static Guid GUID_EDCPList  = new Guid("{0x00000000, 0x0000, 0x5542, {0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x70}}");
        public static Guid GUID_EDCPSave  = new Guid("{0x00000000, 0x0000, 0x5542, {0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x72}}");
        public bool SourceNavigated { get; set; }
        /// <summary>
        /// Property names used as keys in Read, Write and OnChange: base.title is answered locally,
        /// base.scale and base.range are the only names OnChange relays, and scan.toast.message is
        /// written by CancelUpload.
        /// </summary>
        public const string EDCPR_BASE_TITLE      = "base.title";
        public const string EDCPR_BASE_RANGE      = "base.range";
        public const string EDCPR_BASE_SCALE      = "base.scale";
        public const string EDCPR_BASE_STYLE      = "base.style";
        public const string EDCPR_BASE_SHARE      = "base.share";
        public const string EDCPR_SCAN_INIT       = "scan.init";
        public const string EDCPR_SCAN_BUSY       = "scan.busy";
        public const string EDCPR_SCAN_NAME       = "scan.name";
        public const string EDCPR_SCAN_PROF       = "scan.prof";
        public const string EDCPR_SCAN_TEMP       = "scan.temp";
        public const string EDCPR_SCAN_PROG       = "scan.prog";
        public const string EDCPR_SCAN_TOAST_MSG  = "scan.toast.message";
        public const string EDCPR_LIST_FILE       = "list.file";
        public const string EDCPR_LIST_PATH       = "list.path";
        public const string EDCPR_LIST_SIZE       = "list.size";
        public const string EDCPR_LIST_FILE_ARRAY = "list.file.array";
        public const string EDCPR_LIST_OUTFILE_ARRAY = "list.outfile.array";
        public const string EDCPR_SAVE_SNS_INDIRECT  = "save.sns.indirect";

        public const uint EDC_LIST_FLAG_SELECTED   = 0x00000001;
        public const uint EDC_LIST_FLAG_STITCHED   = 0x00000002;

        public const string EDCPR_BOOT_SAVE_FACEBOOK_TOKEN  = "boot.save.facebook.token";
        public const string EDCPR_BOOT_SAVE_PICASA_TOKEN    = "boot.save.picasa.token";
        public const string EDCPR_BOOT_SAVE_PICASA_SECRET   = "boot.save.picasa.secret";
        public const string EDCPR_BOOT_SAVE_GOOGLEDOCS_REFRESH_TOKEN = "boot.save.sns.googledocs.refresh_token";
        public const string EDCPR_BOOT_SAVE_TWITTER_TOKEN   = "boot.save.twitter.token";
        public const string EDCPR_BOOT_SAVE_TWITTER_SECRET  = "boot.save.twitter.secret";
        public const string EDCPR_BOOT_SAVE_TWITTER_SCREENNAME = "boot.save.twitter.name";
        public const string EDCPR_BOOT_SAVE_TWITTER_USERID  = "boot.save.twitter.userid";
        public const string EDCPR_BOOT_SAVE_FLICKR_TOKEN    = "boot.save.flickr.token";
        public const string EDCPR_BOOT_SAVE_WEIBO_TOKEN     = "boot.save.weibo.token";
        public const string EDCPR_BOOT_SAVE_RENREN_REFRESH_TOKEN = "boot.save.renren.token";
        public const string EDCPR_BOOT_SAVE_QZONE_TOKEN     = "boot.save.qzone.token";
        public const string EDCPR_BOOT_SAVE_EVERNOTE_TOKEN  = "boot.save.evernote.token";
        public const string EDCPR_BOOT_SAVE_DROPBOX_TOKEN   = "boot.save.dropbox.token";
        public const string EDCPR_BOOT_SAVE_DROPBOX_SECRET  = "boot.save.dropbox.secret";

        public const string EDCPR_BOOT_SAVE_SKYDRIVE_REFRESH_TOKEN1   = "boot.save.skydrive.refresh_token1";
        public const string EDCPR_BOOT_SAVE_SKYDRIVE_REFRESH_TOKEN2   = "boot.save.skydrive.refresh_token2";
        public const string EDCPR_BOOT_SAVE_SKYDRIVE_REFRESH_TOKEN3   = "boot.save.skydrive.refresh_token3";

        /// <summary>
        /// COM HRESULT codes kept as uint because every interface method here returns uint; NOERROR
        /// is the success value.
        /// </summary>
        public const uint NOERROR           = 0x00000000;
        public const uint E_NOTIMPL         = 0x80004001;
        public const uint E_NOINTERFACE     = 0x80004002;
        public const uint E_INVALIDARG      = 0x80070057;
        public const uint E_UNEXPECTED      = 0x8000FFFF;

        public const uint OLE_E_FIRST       = 0x80040000;
        public const uint OLE_E_LAST        = 0x800400FF;
        public const uint OLECMDERR_E_FIRST = 0x80040100;
        public const uint OLECMDERR_E_NOTSUPPORTED = 0x80040100;
        
        /// <summary>
        /// Notification codes; Refresh sends EDCNT_UPDATED to each sink.
        /// </summary>
        public const uint EDCNT_UPDATED     = 0x00000001;
        public const uint EDCNT_CHANGED     = 0x00000002;

        /// <summary>
        /// Command IDs that the host passes to QueryStatus and Exec; only the IDs named in their
        /// switch statements get flags or actions.
        /// </summary>
        public const uint EDCID_BASE        = 2000;
        public const uint EDCID_ROOT        = 2050;
        public const uint EDCID_EDIT        = 2100;
        public const uint EDCID_LIST        = 2150;
        public const uint EDCID_SCAN        = 2200;
        public const uint EDCID_PROP        = 2300;

        public const uint EDCID_BASE_HOME   = 2001;
        public const uint EDCID_BASE_INFO   = 2002;
        public const uint EDCID_BASE_HELP   = 2003;
        public const uint EDCID_BASE_FUNC1  = 2004;
        public const uint EDCID_BASE_FUNC2  = 2005;
        public const uint EDCID_BASE_FUNC3  = 2006;
        public const uint EDCID_BASE_LABEL  = 2007;
        public const uint EDCID_BASE_FRAME  = 2008;
        public const uint EDCID_BASE_STATE  = 2009;
        public const uint EDCID_BASE_PROGR  = 2010;

        public const uint EDCID_BASE_MIN    = 2001;
        public const uint EDCID_BASE_MAX    = 2010;
      
        public const uint EDCID_BASE_INIT   = 2013;
        public const uint EDCID_BASE_BACK   = 2014;
        public const uint EDCID_BASE_NEXT   = 2015;
        public const uint EDCID_BASE_SAVE   = 2016;
        public const uint EDCID_BASE_STOP   = 2017;

        public const uint EDCID_BASE_CANCEL = 2025;

        /// <summary>
        /// The host object, stored only when its GetWindow succeeded in SetSite, and released when
        /// the site is next replaced.
        /// </summary>
        private object                  m_site = null;
        /// <summary>
        /// Created by each SetSite with a non-null site and disposed by the next one; GetWindow,
        /// Refresh, StopProgress and the progress checks in QueryStatus use it without a null
        /// check.
        /// </summary>
        private SNSUploadForm           m_form = null;
        /// <summary>
        /// Property bag attached by Load; Read and Write forward to it, and both return
        /// E_INVALIDARG while it is null.
        /// </summary>
        private object                  m_prop = null;
        /// <summary>
        /// Cookie returned by the bag's Advice in Load and passed back to its Detach on the next
        /// Load.
        /// </summary>
        private uint                    m_cook = 0;

        /// <summary>
        /// Notification sinks keyed by cookie. Cookies start at 1 and each new one is the current
        /// maximum plus 1, so 0 is never handed out and Detach treats it as "remove all".
        /// </summary>
        private Dictionary<uint, object> m_even = new Dictionary<uint, object>();

        public CGalviVo()
        {
            SourceNavigated = false;
        }

        /// <summary>
        /// Sends EDCNT_UPDATED to every sink, with the form's window handle and a null value.
        /// </summary>
        public void Refresh()
        {
            if (m_even != null && m_even.Count != 0)
            {
                Dictionary<uint, object>.ValueCollection evens = m_even.Values;
                if (evens != null && evens.Count != 0)
                {
                    for (int index = 0; index < evens.Count; index++)
                    {
                        IEDCNotify even = (IEDCNotify)(evens.ElementAt(index));

                        if (even != null)
                        {
                            IntPtr  hWnd  = m_form.Handle;
                            Object  lpValue = null;

                            even.OnNotify(hWnd, EDCNT_UPDATED, ref lpValue);
                        }
                    }
                }
            }

            return;
        }

        public void StopProgress()
        {
            m_form.DoStopProgress();
        }
        /// <summary>
        /// IEDCNotify 구현
        /// </summary>
        public uint OnChange(Guid guid, string property, ref Object value)
        {
            // Ignores everything outside the base group and every name other than base.scale or
            // base.range, returning NOERROR without relaying.
            if (guid != GUID_EDCPBase)
            {
                return NOERROR;
            }

            if (property != EDCPR_BASE_SCALE && property != EDCPR_BASE_RANGE)
            {
                return NOERROR;
            }

            if (m_even == null || m_even.Count == 0)
            {
                return NOERROR;
            }

            Dictionary<UInt32, Object>.ValueCollection evens = m_even.Values;
            if (evens == null || evens.Count == 0)
            {
                return NOERROR;
            }

            // The same value is passed by ref to each sink in turn, so any change one sink makes
            // to it is seen by the next.
            for (int index = 0; index < evens.Count; index++)
            {
                // The soft cast skips stored objects that do not implement IEDCNotify.
                IEDCNotify even = evens.ElementAt(index) as IEDCNotify;

                if (even != null)
                        even.OnChange(guid, property, ref value);
            }

            return NOERROR;
        }

        /// <summary>
        /// Incoming notifications are not handled by this object; the host receives them through
        /// the sinks instead.
        /// </summary>
        public uint OnNotify(IntPtr hWnd, uint property, ref Object value)
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// Registers a sink and returns its cookie in pdwID, which Detach takes to remove it.
        /// </summary>
        public uint Advice(Object pNotify, ref uint pdwID)
        {
            // A null sink is rejected before anything is stored, and pdwID is left unchanged.
            if (pNotify == null)
            {
                return E_INVALIDARG;
            }

            if (m_even != null)
            {
                // Example: with keys {1, 2, 5} the new cookie is 6, and with no keys it is 1;
                // cookies freed below the maximum are not reused.
                uint pos = 0;
                Dictionary<UInt32, Object>.KeyCollection ids = m_even.Keys;
                if (ids.Count != 0) 
                {
                    pos = ids.Max();
                }

                m_even.Add(++pos, pNotify);
                pdwID = pos;
            }

            return NOERROR;
        }

        /// <summary>
        /// A nonzero ID removes that one sink, and an unknown ID is ignored. Zero clears all of
        /// them, including the host that SetSite registered.
        /// </summary>
        public uint Detach(uint dwID)
        {
            if (dwID != 0)
                m_even.Remove(dwID);
            else
                m_even.Clear();

            return NOERROR;
        }
        /// <summary>
        /// IOleWindow 구현
        /// </summary>
        public uint GetWindow(ref IntPtr phwnd)
        {
            // Hands out the form's handle, so the host sees the upload form as this object's
            // window.
            phwnd = m_form.Handle;
            return NOERROR;
        }

        public uint ContextSensitiveHelp(bool fEnterMode)
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// The title is taken from the localized IDS_UPLOAD string, so it is available even before
        /// Load attaches a bag.
        /// </summary>
        public uint Read(string propertyName, ref object pVar, IntPtr pErrorLog)
        {
            if (propertyName == EDCPR_BASE_TITLE)
            {
                string temp = "";
                // LocalString fills temp through its ref parameter; the constructed object itself
                // is discarded.
                new LocalString(GalviVoResources.IDS_UPLOAD, ref temp);
                pVar = temp;
                return NOERROR;
            }
            if (m_prop != null)
            {
                IPropertyBag prop = (IPropertyBag)m_prop;
                if (prop == null)
                {
                    return E_NOINTERFACE;
                }

                return prop.Read(propertyName, ref pVar, pErrorLog);
            }

            return E_INVALIDARG;
        }

        /// <summary>
        /// Unlike Read, no names are handled locally; every write needs the bag attached by Load.
        /// </summary>
        public uint Write(string propertyName, ref object pVar)
        {
            if (m_prop != null)
            {
                IPropertyBag prop = (IPropertyBag)m_prop;
                if (prop == null)
                {
                    return E_NOINTERFACE;
                }

                return prop.Write(propertyName, ref pVar);
            }

            return E_INVALIDARG;
        }

        /// <summary>
        /// IPersistPropertyBag 구현
        /// </summary>
        public uint GetClassID(ref Guid pClassID)
        {
            // Must match the Guid attribute on the class, since both identify the same COM class.
            pClassID = new Guid("FFDDCC1B-FF00-0000-0000-000000000006");
            return NOERROR;
        }

        public uint InitNew()
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// Replaces the attached bag. The old one is first detached with the saved cookie and then
        /// released, so it stops calling back into this object; a null argument only removes the
        /// old bag.
        /// </summary>
        public uint Load(Object pPropBag, Object pErrorLog)
        {
            if (m_prop != null)
            {
                IEDCAdvice advice = (IEDCAdvice)m_prop;
                if (advice != null)
                {
                    advice.Detach(m_cook);
                }

                Marshal.ReleaseComObject(m_prop);
                m_prop = null;
                m_cook = 0;
            }

            if (pPropBag != null)
            {
                m_prop = pPropBag;

                if (m_form != null)
                {
                    // The form is told to update its type once the new bag is in place, before
                    // this object registers with the bag.
                    m_form.SetType();
                }

                IEDCAdvice advice = (IEDCAdvice)m_prop;
                if (advice != null)
                {
                    // Registers this object as a sink of the new bag and keeps the cookie for the
                    // next Load.
                    advice.Advice(this, ref m_cook);
                }
            }

            return NOERROR;
        }

        public uint Save(Object pPropBag, bool fClearDirty, bool fSaveAllProperties)
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// Replacing the site releases the old site, disposes the old form and drops all sinks; a
        /// null site leaves no form, so later calls that use m_form would throw.
        /// </summary>
        public uint SetSite(Object site)
        {
            if (m_site != null)
            {
                Marshal.ReleaseComObject(m_site);
                m_site = null;
            }

            if (m_form != null)
            {
                m_form.Dispose();
                m_form = null;
                // All sinks are dropped only when a form existed; each site's sinks belong to the
                // form that was created for it.
                Detach(0);
            }

            if (site != null)
            {
                IntPtr  hParent;
                hParent = new IntPtr();
                // The host window is fetched first so that the new form can be created as its
                // child.
                uint hResult = ((IOleWindow)site).GetWindow(ref hParent);

                m_form = new SNSUploadForm();

                m_form.Init(this, hParent);

                // When GetWindow fails, the form is created but is not shown, the host is not
                // registered as a sink, and the site is not stored.
                if (hResult == NOERROR)
                {
                    IEDCNotify even = (IEDCNotify)site;
                    if (even != null)
                    {
                        UInt32 cookie = 0;
                        // The cookie is discarded; the host sink is removed only by Detach(0) on
                        // the next SetSite.
                        Advice(even, ref cookie);
                    }

                    WIN32.RECT rect;
                    rect = new WIN32.RECT();

                    WIN32.GetClientRect(hParent, ref rect);
                    // The form fills the host's client area except 50 pixels at the bottom; for
                    // example, an 800x600 client gives an 800x550 form.
                    m_form.SetBounds(0, 0, rect.right, rect.bottom - 50);
                    m_form.Show(new HWND(hParent));

                    m_site = site;
                }
            }

            return NOERROR;
        }

        public uint GetSite(ref Guid guid, IntPtr ppvSite)
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// Sets the support and enable flags for each queried command. When pCmdText is given, it
        /// also writes either a status character or a label into that unmanaged OLECMDTEXT block,
        /// and this requires exactly one command, a nonzero buffer, and the NAME or STATUS flag.
        /// </summary>
        public uint QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            String text = "";

            if (pCmdText != IntPtr.Zero)
            {
                OLECMDTEXT cmdText = (OLECMDTEXT)Marshal.PtrToStructure(pCmdText, typeof(OLECMDTEXT));
                if (cCmds != 1 ||
                    cmdText.cwBuf == 0 ||
                   (cmdText.cmdtextf != OLECMDTEXTF.OLECMDTEXTF_NAME &&
                    cmdText.cmdtextf != OLECMDTEXTF.OLECMDTEXTF_STATUS))
                {
                    return E_UNEXPECTED;
                }

                // Status queries return one character: for FUNC2 it is the character with code
                // EDCID_BASE_BACK (2014) and cwActual 1, and for other commands it is NUL and
                // cwActual 0.
                if (cmdText.cmdtextf == OLECMDTEXTF.OLECMDTEXTF_STATUS)
                {
                    // Fields are written in place at offsets from Marshal.OffsetOf, because the
                    // caller owns the buffer and rgwz is a variable-length UTF-16 array.
                    IntPtr  offRgwz   = Marshal.OffsetOf(typeof(OLECMDTEXT), "rgwz");
                    IntPtr  offActual = Marshal.OffsetOf(typeof(OLECMDTEXT), "cwActual");

                    char[]  chars;
                    int     size;
                    if (prgCmds[0].cmdID == CGalviVo.EDCID_BASE_FUNC2)
                    {
                        chars = ((char)EDCID_BASE_BACK).ToString().ToCharArray();
                        size = 1;
                    }
                    else
                    {
                        chars = ((char)0x0000).ToString().ToCharArray();
                        size = 0;
                    }

                    Marshal.Copy(chars, 0, (IntPtr)((long)pCmdText + (long)offRgwz  ), 1   );
                    Marshal.WriteInt32((IntPtr)((long) pCmdText + (long)offActual), size);
                }
                else
                {
                    switch (prgCmds[0].cmdID)
                    {
                    case CGalviVo.EDCID_BASE_FUNC1:
                    case CGalviVo.EDCID_BASE_FUNC2:
                    case CGalviVo.EDCID_BASE_FUNC3:
                    case CGalviVo.EDCID_BASE_PROGR:
                        text = "";
                        if (prgCmds[0].cmdID == CGalviVo.EDCID_BASE_FUNC1)
                            new LocalString(GalviVoResources.IDS_STOP    , ref text);
                        else if (prgCmds[0].cmdID == CGalviVo.EDCID_BASE_FUNC2)
                            new LocalString(GalviVoResources.IDS_BACK, ref text);
                        else if (prgCmds[0].cmdID == CGalviVo.EDCID_BASE_FUNC3)
                            new LocalString(GalviVoResources.IDS_UPLOAD  , ref text);
                        else
                        {
                            // The progress label is replaced by the form's current upload status
                            // whenever a form exists.
                            new LocalString(GalviVoResources.IDS_PROG, ref text);

                            if(m_form != null)
                                text = m_form.GetStatusInUpload();
                        }

                        char[]  message   = text.ToCharArray();
                        IntPtr  offRgwz   = Marshal.OffsetOf (typeof(OLECMDTEXT), "rgwz");
                        IntPtr  offActual = Marshal.OffsetOf(typeof(OLECMDTEXT), "cwActual");
                        // One character is kept back for the terminator. For example, with cwBuf 5
                        // and a 6-character label, 4 characters are copied, NUL goes at character
                        // 4 (byte offset 8), and cwActual becomes 5.
                        int     length    = Math.Min((int)cmdText.cwBuf - 1, message.Length);

                        Marshal.Copy(    message, 0, (IntPtr) ((long) pCmdText + (long) offRgwz                ), length    );
                        Marshal.WriteInt16((IntPtr)((long) pCmdText + (long) offRgwz   + (long)(length * 2)), '\0');
                        Marshal.WriteInt32((IntPtr)((long) pCmdText + (long) offActual), length + 1);

                        break;

                        default:
                            cmdText.cwActual = 0;
                            cmdText.rgwz     = '\0';
                            break;
                    }
                }
            }

            // Flags follow the form's progress state: HOME and FUNC2 are disabled during an
            // upload, FUNC1 and PROGR are visible only during one, and FUNC3 is enabled only when
            // idle and the form can upload. INFO, HELP, LABEL and FRAME are always enabled, and
            // other IDs are left untouched.
            for (UInt32 index = 0; index < cCmds; index++)
            {
                switch(prgCmds[index].cmdID)
                {
                case CGalviVo.EDCID_BASE_HOME  :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | (m_form.IsProgress() ? 0 : OLECMDF.OLECMDF_ENABLED);
                    break;

                case CGalviVo.EDCID_BASE_INFO  :
                case CGalviVo.EDCID_BASE_HELP  :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED;
                    break;

                case CGalviVo.EDCID_BASE_LABEL :
                case CGalviVo.EDCID_BASE_FRAME :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED;
                    break;

                case CGalviVo.EDCID_BASE_PROGR :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | (m_form.IsProgress() ? OLECMDF.OLECMDF_ENABLED : OLECMDF.OLECMDF_INVISIBLE);
                    break;

                case CGalviVo.EDCID_BASE_FUNC1 :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | (m_form.IsProgress() ? OLECMDF.OLECMDF_ENABLED : OLECMDF.OLECMDF_INVISIBLE);
                    break;

                case CGalviVo.EDCID_BASE_FUNC2 :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | (m_form.IsProgress() ? 0 : OLECMDF.OLECMDF_ENABLED);
                    break;
                    
                case CGalviVo.EDCID_BASE_FUNC3 :
                    prgCmds[index].cmdf = OLECMDF.OLECMDF_SUPPORTED | (m_form.IsProgress() || !m_form.canUpload() ? 0 : OLECMDF.OLECMDF_ENABLED);
                    break;
                }
            }

            return NOERROR;
        }

        /// <summary>
        /// HELP, FUNC1, CANCEL and FUNC3 return NOERROR even when there is no form to act on, and
        /// every other ID returns OLECMDERR_E_NOTSUPPORTED.
        /// </summary>
        public uint Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            uint hResult = NOERROR;
            switch(nCmdID)
            {
            case CGalviVo.EDCID_BASE_HELP  :
                if (m_form != null)
                {
                    Object  obj = "sns.htm#BABBCJGF";
                    // The help file is looked up under a folder named after the form's language,
                    // with "English" used when none is set, so the path is relative, e.g.
                    // "English\EDCHelp.chm".
                    String  lang = m_form.GetLang();
                    if (lang == null || lang.Length == 0)
                        lang = "English";

                    Help.ShowHelp(m_form, lang + "\\EDCHelp.chm", HelpNavigator.Topic, obj);
                }
                break;

            case CGalviVo.EDCID_BASE_FUNC1 :
            case CGalviVo.EDCID_BASE_CANCEL:
                if (m_form != null)
                {
                    m_form.DoCancel();
                }
                break;

            case CGalviVo.EDCID_BASE_FUNC3 :
                if (m_form != null)
                {
                    m_form.DoUpload();
                }
                break;

            default:
                hResult = OLECMDERR_E_NOTSUPPORTED;
                break;
            }

            return hResult;
        }

        /// <summary>
        /// A struct enumerator held in a mutable field, so each MoveNext advances this stored copy
        /// between COM calls.
        /// </summary>
        private Dictionary<string, snsPluginInterface>.Enumerator enumer;
        private Dictionary<string, snsPluginInterface> m_plugins;

        /// <summary>
        /// Rescans the plugins and restarts the enumeration, returning how many Enumerate will
        /// yield; it must be called before Enumerate.
        /// </summary>
        public uint StartEnumeration()
        {
            LOG.MethodEntry(MethodBase.GetCurrentMethod().DeclaringType.Name + "::" + MethodBase.GetCurrentMethod().Name);
            m_plugins = SNSUploadForm.SearchPlugins();
            enumer = m_plugins.GetEnumerator();
            LOG.MethodExit(MethodBase.GetCurrentMethod().DeclaringType.Name + "::" + MethodBase.GetCurrentMethod().Name, "Plugins count : {0}", m_plugins.Count);
            return (uint)(m_plugins.Count);
        }

        /// <summary>
        /// Returns 1 and fills the caller's SNSPLUGININFO for each plugin in turn, then returns 0
        /// once the plugins are exhausted.
        /// </summary>
        public uint Enumerate(IntPtr pItem)
        {
            if (enumer.MoveNext() == true)
            {
                SNSPLUGININFO plugin = (SNSPLUGININFO)Marshal.PtrToStructure(pItem, typeof(SNSPLUGININFO));
                plugin.snsName = enumer.Current.Value.GetSNSName();
                plugin.snsDesciption = enumer.Current.Value.GetSNSDescription();
                // GetHbitmap creates a new GDI bitmap on every call; the handle goes to the
                // caller, and DeleteObject must release it.
                plugin.snsIcon = enumer.Current.Value.GetIcon().GetHbitmap();
                // The true argument frees the old contents of the struct at pItem before the new
                // fields are written over them.
                Marshal.StructureToPtr(plugin, pItem, true);
                return 1;
            }
            else
            {
                return 0;
            }
        }

    }
}
