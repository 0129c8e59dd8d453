/*
 * Opens the generator window owned by the given handle, using the current services, and activates
 * it; any failure is logged rather than thrown.
 */
using System;

namespace RenteVo.Generator
{
    public partial class Handling
    {
        partial void OpenGeneratorWindow(IntPtr owner)
        {
            try
            {
                var window = GeneratorWeb.GetInstance(_services);
                window.ShowWithOwner(owner);
                window.Activate();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to open Generator UI");
            }
        }
    }
}
