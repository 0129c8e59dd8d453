/*
 * Holds the settings object that IApplication.CreateIfcExportSettings returns, with three mapping
 * file paths for IFC export: one for values, one for entity types and one for layers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [ComImport, TypeIdentifier, Guid("B62F2B91-302B-4844-8ED3-F781DE76E678")]
    public interface IIfcExportSettings
    {
        /// <summary>
        /// Each getter returns its string marshaled explicitly as a BSTR. The setters rely on
        /// default string marshaling, which is also BSTR for COM interface members, so both
        /// directions use the same string type.
        /// </summary>
        [DispId(1)]
        string ValueMappingFilePath
        {
            [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(3)]
        string EntityTypeMappingFilePath
        {
            [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(4)]
        string LayerMappingFilePath
        {
            [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }
}
