// Stand-in: the first commit's host declarations carry COM interop attributes (ComImport,
// TypeIdentifier, MethodImpl InternalCall). Here the host is managed code in this assembly, so
// these same-named attributes in namespace Renga take their place inside the declarations: the
// interfaces become ordinary managed types that other assemblies can reference and implement.
using System.Runtime.CompilerServices;

namespace Renga
{
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class ComImportAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class MethodImplAttribute : Attribute
    {
        public MethodImplAttribute(MethodImplOptions options) { }
    }
}
