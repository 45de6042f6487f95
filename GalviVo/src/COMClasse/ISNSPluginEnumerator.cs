/*
 * Included in this file:
 * 		ISNSPluginEnumerator - COM Interface for enumerating resources
 */
using System;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace COMClasse
{
    #region Interfaces

    /// <summary>
    /// COM interface bound by this GUID to an unmanaged IUnknown-based implementation; nothing in
    /// managed code implements it.
    /// </summary>
    [Guid("E7851833-3A13-49c7-BC82-506910A273EF")]
    [ComImportAttribute()]
    [ComVisible(true)]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISNSPluginEnumerator
    {
        /// <summary>
        /// PreserveSig returns the raw unsigned result code instead of raising exceptions, so
        /// callers must check it themselves.
        /// </summary>
        [PreserveSig][return: MarshalAs(UnmanagedType.U4)]
        uint StartEnumeration();
        /// <summary>
        /// Takes a raw pointer to a caller-supplied item buffer and returns the raw result code.
        /// </summary>
        [PreserveSig][return: MarshalAs(UnmanagedType.U4)]
        uint Enumerate([In, Out] IntPtr pItem);
    }

    #endregion Interfaces
}
