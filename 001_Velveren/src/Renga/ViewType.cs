/*
 * Kinds of view reported by IView.Type, numbered from 0; View3D is 2 and PipeSystem is 11, so new
 * kinds must be appended to keep existing numbers.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.ViewType")]
    public enum ViewType
    {
        ViewType_Undefined,
        ViewType_ProjectExplorer,
        ViewType_View3D,
        ViewType_Level,
        ViewType_Section,
        ViewType_Facade,
        ViewType_Sheet,
        ViewType_Table,
        ViewType_Specification,
        ViewType_SectionProfile,
        ViewType_Assembly,
        ViewType_PipeSystem
    }
}
