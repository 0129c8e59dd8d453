namespace RenteVo.Modules.SampleModule
{
    /// <summary>
    /// Константы для модуля "Пример модуля"
    /// </summary>
    internal static class SampleModuleConstants
    {
        #region Типы сообщений (Data[1])

        /// <summary>Тестовое однострочное сообщение.</summary>
        public const string MSG_SAMPLE_ACTION = "SampleAction";

        #endregion

        #region Сообщения об ошибках

        /// <summary>Общая ошибка модуля.</summary>
        public const string ERROR_SAMPLE_MODULE = "Ошибка в модуле 'Пример модуля'";

        #endregion
    }
}
