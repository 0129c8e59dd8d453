// Stand-in: the host's creatable application class. `new Renga.Application()` gives an
// ApplicationClass (see ../Host/ApplicationClass.cs), which serves the one running session.
using System.Runtime.InteropServices;

namespace Renga
{
    [System.Runtime.InteropServices.ComImport, Guid("0D3CD8C7-7C1B-4E0C-9D3C-6E6E0B8A9F10"), CoClass(typeof(ApplicationClass))]
    public interface Application : IApplication
    {
    }
}
