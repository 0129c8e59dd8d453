using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// Сущность Entity и ее свойства
    /// </summary>
    [ComImport]
    [Guid("014033F6-309E-4B26-8F33-AEFA157058DD")]
    [TypeIdentifier]
    public partial interface IEntity
    {
        /// <summary>
        /// ID объекта
        /// </summary>
        [DispId(1)]
        int Id { get; }

        /// <summary>
        /// Название
        /// </summary>
        [DispId(2)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
