/*
 * Represents a single layer and exposes only the integer id of the material it uses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("B8CFC5C9-1DE8-4A98-9084-107793849C9F")]
    public interface ILayer
    {
        [DispId(1)]
        int MaterialId { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
