/*
 * Declares the COM-side list of view kinds and a view interface whose only usable member reports a
 * view's kind as one of them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.ViewType")]
    public enum ViewType
    {
        /// <summary>
        /// Members take implicit values from 0 upward in order, so Undefined is 0 and reordering
        /// shifts every value.
        /// </summary>
        ViewType_Undefined,
        ViewType_ProjectExplorer,
        ViewType_View3D,
        ViewType_Level,
        ViewType_Section,
        ViewType_Facade,
        ViewType_Drawing,
        ViewType_Table,
        ViewType_Schedule,
        ViewType_SectionProfile,
        ViewType_Assembly,
        ViewType_PipeSystem,
        ViewType_DuctSystem,
        ViewType_ElectricalSystem,
        ViewType_Model,
        ViewType_Properties,
        ViewType_Navisworks,
        ViewType_BCF,
        ViewType_Clash,
        ViewType_Rules,
        ViewType_Graph,
        ViewType_ClassificationTree,
        ViewType_Print,
        ViewType_Task
    }

    [ComImport]
    [Guid("86AE7780-872D-421B-AEB4-A984A5A9AFC8"), TypeIdentifier]
    public partial interface IView
    {
        /// <summary>
        /// Reserves one vtable slot so the Type getter maps to the slot after it.
        /// </summary>
        void _VtblGap1_1();

        [DispId(2)]
        ViewType Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] get; }
    }
}
