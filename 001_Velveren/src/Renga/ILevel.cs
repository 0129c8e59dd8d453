/*
 * Represents a level with an elevation held as a double and a name returned as a BSTR; the
 * interface does not state the elevation's units.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("755196EF-FDE0-4504-B867-662E235009C0")]
    public interface ILevel
    {
        [DispId(1)]
        double Elevation { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2)]
        string LevelName { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
