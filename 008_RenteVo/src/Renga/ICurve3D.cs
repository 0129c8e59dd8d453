using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// Интерфейс, представляющий 3D-кривую
    /// </summary>
    [ComImport]
    [Guid("7302EBAE-6E39-4831-8B56-7B79BA6C5C8E")]
    [TypeIdentifier]
    public interface ICurve3D
    {
        /// <summary>
        /// Начальная точка
        /// </summary>
        [DispId(3)]
        Point3D GetBeginPoint();
    }
}
