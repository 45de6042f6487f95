/*
 * Supplies OLE command-status bit flags and command-text selectors as static fields, plus a COM
 * import of the in-place active object interface by its fixed IID. Calls through the interface
 * reach the unmanaged object by vtable slots taken from declaration order.
 */
using System;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.Windows.Controls;
namespace COMClasse
{
    #region Enumerations

    /// <summary>
    /// Each field is a separate bit, so statuses combine with OR: SUPPORTED | ENABLED gives 0x0003.
    /// </summary>
    public class OLECMDF {
        #region Properties
        public static uint OLECMDF_SUPPORTED = 0x0001;
        public static uint OLECMDF_ENABLED = 0x0002;
        public static uint OLECMDF_LATCHED = 0x0004;
        public static uint OLECMDF_NINCHED = 0x0008;
        public static uint OLECMDF_INVISIBLE = 0x0010;
        public static uint OLECMDF_DEFHIDEONCTXTMENU = 0x0020;
        #endregion Properties
        #region Constructor
        public OLECMDF() {
        }
        #endregion Constructor
    }
    /// <summary>
    /// These sequential values each pick one text kind; they are not bits to combine.
    /// </summary>
    public class OLECMDTEXTF {
        #region Properties
        public static uint OLECMDTEXTF_NONE = 0;
        public static uint OLECMDTEXTF_NAME = 1;
        public static uint OLECMDTEXTF_STATUS = 2;
        #endregion Properties
        #region Constructor
        public OLECMDTEXTF() {
        }
        #endregion Constructor
    }
    #endregion
    #region COM Interfaces
    [ComImport(), ComVisible(true), Guid("00000117-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleInPlaceActiveObject : IOleWindow {
        /// <summary>
        /// Redeclared with new so the inherited IOleWindow methods fill the first slots after
        /// IUnknown; reordering any method here would misroute calls.
        /// </summary>
        new void GetWindow(out IntPtr phwnd);
        new void ContextSensitiveHelp(bool fEnterMode);
        void TranslateAccelerator(ref MSG lpmsg);
        void OnFrameWindowActivate(bool fActivate);
        void OnDocWindowActivate(bool fActivate);
        void ResizeBorder(ref WIN32.RECT prcBorder, IntPtr pUIWindow, bool fFrameWindow);
        void EnableModeless(bool fEnable);
    }
    
    #endregion COM Interfaces
}
