using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// Интерфейс объекта, у которого есть любая возможность задания 3D-генеральной линии
    /// </summary>
    [ComImport]
    [Guid("7FE2A5DC-C313-4734-89AF-6CC781F7B403")]
    [TypeIdentifier]
    public interface IBaseline3DObject
    {
        /// <summary>
        /// Получение генеральной линии в локальной абсолютной системе
        /// </summary>
        /// <param name="Placement3D">Ось привязки объекта в базовой СК</param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        ICurve3D GetBaselineInCS([In] Placement3D Placement3D);

        /// <summary>
        /// Задание 3D-генеральной линии в локальной абсолютной системе
        /// </summary>
        /// <param name="Placement3D">Ось привязки объекта в базовой СК</param>
        /// <param name="pBaselineInCS">3D-генеральная линия в локальной абсолютной системе</param>
        /// <remarks>
        /// При передаче nullptr отменит явное задание генеральной линии 
        /// и переведёт дефолтную генеральную линию в расчетный режим
        /// </remarks>
        [DispId(4)]
        void SetBaselineInCS([In] Placement3D Placement3D, [In, MarshalAs(UnmanagedType.Interface)] ICurve3D pBaselineInCS);
    }
}
