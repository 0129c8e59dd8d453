namespace Velveren.Common.Error
{
    /// <summary>Окно приложения (по заголовку) не найдено</summary>
    public class WrongWindowHandleException : Exception
    {
        public WrongWindowHandleException() : base("Окно Renga не найдено") { }
    }

    /// <summary>Буфер обмена не содержит данных объекта</summary>
    public class ClipboardDataMissingException : Exception
    {
        public ClipboardDataMissingException() : base("Нет данных в буфере обмена") { }
    }

    /// <summary>Сервер не записал данные в БД</summary>
    public class DatabaseWriteException : Exception
    {
        public DatabaseWriteException() : base("Ошибка записи в БД") { }
        public DatabaseWriteException(string message) : base(message) { }
    }

    /// <summary>Не удалось записать данные в модель Renga</summary>
    public class RengaWriteException : Exception
    {
        public RengaWriteException(string message) : base(message) { }
    }
}
