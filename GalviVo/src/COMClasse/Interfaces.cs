/*
 * Included in this file:
 * 		The COM interfaces that CGalviVo implements or calls on its host's site and property bag
 */
using System;
using System.Runtime.InteropServices;

namespace COMClasse
{
    #region Interfaces

    [Guid("6D1A2F42-5E02-4C8B-9A77-0B1E5F3C2A01")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEDCNotify
    {
        /// <summary>
        /// With PreserveSig, the HRESULT comes back as a uint and is not turned into an exception.
        /// The value travels by reference as a VARIANT, so the callee can change it.
        /// </summary>
        [PreserveSig] uint OnChange(Guid guid, [MarshalAs(UnmanagedType.LPWStr)] string property, ref Object value);
        [PreserveSig] uint OnNotify(IntPtr hWnd, uint property, ref Object value);
    }

    [Guid("6D1A2F42-5E02-4C8B-9A77-0B1E5F3C2A02")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEDCAdvice
    {
        /// <summary>
        /// pdwID is passed by reference so that the callee can fill it in, and Detach later takes
        /// an id of the same type.
        /// </summary>
        [PreserveSig] uint Advice([MarshalAs(UnmanagedType.IUnknown)] Object pNotify, ref uint pdwID);
        [PreserveSig] uint Detach(uint dwID);
    }

    /// <summary>
    /// Methods are listed in vtable order after IUnknown's three methods, so reordering them would
    /// call the wrong slot.
    /// </summary>
    [Guid("00000114-0000-0000-C000-000000000046")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleWindow
    {
        [PreserveSig] uint GetWindow(ref IntPtr phwnd);
        [PreserveSig] uint ContextSensitiveHelp(bool fEnterMode);
    }

    [Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        [PreserveSig] uint SetSite([MarshalAs(UnmanagedType.IUnknown)] Object site);
        /// <summary>
        /// ppvSite is a raw pointer, so the caller must supply memory that can receive an interface
        /// pointer for the IID in guid.
        /// </summary>
        [PreserveSig] uint GetSite(ref Guid guid, IntPtr ppvSite);
    }

    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyBag
    {
        /// <summary>
        /// pErrorLog is a raw pointer, so IntPtr.Zero passes a null log. SNSUploadForm calls Read
        /// on CGalviVo in exactly this way.
        /// </summary>
        [PreserveSig] uint Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, ref object pVar, IntPtr pErrorLog);
        [PreserveSig] uint Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, ref object pVar);
    }

    /// <summary>
    /// IPersist's GetClassID comes first, as in the COM vtable.
    /// </summary>
    [Guid("37D84F60-42CB-11CE-8135-00AA004BB851")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistPropertyBag
    {
        [PreserveSig] uint GetClassID(ref Guid pClassID);
        [PreserveSig] uint InitNew();
        /// <summary>
        /// The bag arrives as a bare IUnknown object, so an implementer has to cast it to
        /// IPropertyBag before reading from it.
        /// </summary>
        [PreserveSig] uint Load([MarshalAs(UnmanagedType.IUnknown)] Object pPropBag, [MarshalAs(UnmanagedType.IUnknown)] Object pErrorLog);
        [PreserveSig] uint Save([MarshalAs(UnmanagedType.IUnknown)] Object pPropBag, bool fClearDirty, bool fSaveAllProperties);
    }

    [Guid("B722BCCB-4E68-101B-A2BC-00AA00404770")]
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleCommandTarget
    {
        /// <summary>
        /// SizeParamIndex = 1 refers to cCmds, the second parameter counting from zero, so it sets
        /// how many OLECMD entries are marshalled. Because the array is In and Out, cmdf values
        /// written by the callee are copied back. pCmdText may be zero or may point to an
        /// OLECMDTEXT.
        /// </summary>
        [PreserveSig] uint QueryStatus(ref Guid pguidCmdGroup, uint cCmds,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] OLECMD[] prgCmds, IntPtr pCmdText);
        /// <summary>
        /// pvaIn and pvaOut are raw VARIANT pointers, and either one may be IntPtr.Zero.
        /// </summary>
        [PreserveSig] uint Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut);
    }

    #endregion Interfaces

    #region Structures

    /// <summary>
    /// Sequential layout of two uints matches the native two-DWORD OLECMD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OLECMD
    {
        public uint cmdID;
        public uint cmdf;
    }

    /// <summary>
    /// The caller allocates cwBuf characters after the header; rgwz is the first of them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OLECMDTEXT
    {
        public uint cmdtextf;
        public uint cwActual;
        public uint cwBuf;
        /// <summary>
        /// rgwz sits 12 bytes in, after three uints. The text therefore starts at the struct's
        /// address plus 12, and any characters after the first must be reached by pointer
        /// arithmetic.
        /// </summary>
        public char rgwz;
    }

    /// <summary>
    /// One plug-in as Enumerate writes it into the caller's buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SNSPLUGININFO
    {
        /// <summary>
        /// With the Unicode charset, ByValTStr with SizeConst 64 is an inline array of 64 UTF-16
        /// characters (128 bytes) that includes the terminator. A longer name is cut to 63
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string snsName;
        /// <summary>
        /// 256 inline UTF-16 characters, which is 512 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string snsDesciption;
        public IntPtr snsIcon;
    }

    #endregion Structures

    /// <summary>
    /// A window handle given to WinForms as an owner.
    /// </summary>
    public class HWND : System.Windows.Forms.IWin32Window
    {
        private IntPtr m_handle;

        /// <summary>
        /// Only stores the value: the handle is not checked and never released.
        /// </summary>
        public HWND(IntPtr handle)
        {
            m_handle = handle;
        }

        public IntPtr Handle
        {
            get { return m_handle; }
        }
    }

    public class WIN32
    {
        /// <summary>
        /// Four 32-bit ints in this order match the native RECT layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// For a client rectangle, left and top are always 0, so right and bottom give the width
        /// and height.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetClientRect")]
        public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);
    }
}
