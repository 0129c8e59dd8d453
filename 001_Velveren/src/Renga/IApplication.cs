/*
 * Declares the host application's COM entry point, from which the active view, the project, the
 * selection, the locale, the version and new IFC export settings are reached. Each member carries
 * a DispId and InternalCall, so a call is routed through the runtime's COM interop to the host
 * object instead of running managed code. IApplication is declared partial, so the same interface
 * can gain members from other parts.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("EE71E77C-64BB-45A1-9311-9945C13A82DC")]
    public partial interface IApplication
    {
        /// <summary>
        /// The window handle comes back as a 32-bit int, not as an IntPtr.
        /// </summary>
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        int GetMainWindowHandle();

        [DispId(5)]
        IView ActiveView { [DispId(5), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// A bool in a COM interface method marshals by default as VARIANT_BOOL, and the same holds
        /// for Visible and CloseProject's argument.
        /// </summary>
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        bool HasProject();

        [DispId(8)]
        IProject Project { [DispId(8), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(9)]
        ISelection Selection { [DispId(9), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(10), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCurrentLocale();

        /// <summary>
        /// OpenProject and CloseProject both return an int result that callers need to inspect,
        /// because neither returns a bool or a project object.
        /// </summary>
        [DispId(14), MethodImpl(MethodImplOptions.InternalCall)]
        int OpenProject([In, MarshalAs(UnmanagedType.BStr)] string fileName);

        [DispId(15), MethodImpl(MethodImplOptions.InternalCall)]
        int CloseProject([In] bool discardChanges);

        [DispId(16), MethodImpl(MethodImplOptions.InternalCall)]
        void Quit();

        [DispId(17)]
        bool Visible { [DispId(17), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(17), MethodImpl(MethodImplOptions.InternalCall)] set; }

        [DispId(18), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IIfcExportSettings CreateIfcExportSettings();

        [DispId(19)]
        ProductVersion Version { [DispId(19), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
