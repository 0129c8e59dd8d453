/*
 * Display styles from Wireframe (1) through Textured (4), with Undefined as 0.
 */
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.VisualStyle")]
    public enum VisualStyle
    {
        VisualStyle_Undefined,
        VisualStyle_Wireframe,
        VisualStyle_Monochrome,
        VisualStyle_Color,
        VisualStyle_Textured
    }
}
