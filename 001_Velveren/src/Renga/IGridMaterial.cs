/*
 * Represents the material of a grid and exposes only its Color, which has four 16-bit channels.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("1A1C2173-0499-4AF9-9AFF-A88A8CDBE74E")]
    public interface IGridMaterial
    {
        [DispId(2)]
        Color Color { [DispId(2), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
