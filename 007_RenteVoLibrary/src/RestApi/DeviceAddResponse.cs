using System;
using System.Runtime.InteropServices;

namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Класс для возврата результата добавления/редактирования изделия
    /// </summary>
    public class DeviceAddResponse
    {
        /// <summary>
        /// Содержит Guid создаваемого/редактируемого изделия
        /// </summary>
        public Guid? RengaGuid { get; set; }

        /// <summary>
        /// Содержит DeviceId создаваемого/редактируемого изделия
        /// </summary>
        public int DeviceId { get; set; }

        /// <summary>
        /// Содержит результат обработки
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Содержит операции над БД
        /// </summary>
        public string Operation { get; set; }

        /// <summary>
        /// Содержит описание выполнения
        /// </summary>
        public string MessageDescription { get; set; }

    }
}
