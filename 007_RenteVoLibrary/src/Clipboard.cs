using NLog;
using System.IO;
using System.Windows;

namespace RenteVo.Library
{
    /// <summary>
    /// Управление буфером обмена
    /// </summary>
    public class Clipboard
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by GetClipboard and LoadClipboardFromFile, so a file load writes under the format
        /// last read from the clipboard, or this default if nothing was read yet.
        /// </summary>
        private static string format = "application/renga-modelData-v16451266";
        public static void Clear()
        {
            System.Windows.Clipboard.Clear();
        }

        /// <summary>
        /// Сохраним данные в буфере в файл
        /// </summary>
        /// <param name="path"></param>
        public static void SaveClipboardToFile(string path)
        {
            // If reading the clipboard failed, byteArray is null and the write below throws.
            var data = GetClipboard();
            File.WriteAllBytes(path, data.byteArray);
            logger.Debug("Буфер сохранен в файл");
        }

        /// <summary>
        /// Получает данные из буфера обмена
        /// </summary>
        /// <returns>Кортеж из массива байт и формата</returns>
        public static (byte[] byteArray, string format) GetClipboard()
        {
            try
            {
                var dataObject = System.Windows.Clipboard.GetDataObject();
                // Only the first format listed is kept, and it overwrites the static format used
                // by LoadClipboardFromFile.
                format = dataObject.GetFormats()[0];
                // The data is read as a MemoryStream; any other type gives null and ends in the
                // catch.
                return ((dataObject.GetData(format) as MemoryStream).ToArray(), format);
            }
            catch
            {
                // Any failure gives a null array and an empty format instead of an exception.
                return (null, "");
            }
        }

        /// <summary>
        /// Получить данные из файла в буфер
        /// </summary>
        /// <param name="path">Полный путь к файлу</param>      
        public static void LoadClipboardFromFile(string path)
        {
            // The clipboard is cleared even when the file is missing, so a failed load leaves it
            // empty.
            Clear();
            if (File.Exists(path))
            {
                var tData = new MemoryStream(File.ReadAllBytes(path));
                // The stream is put on the clipboard under the shared format, so a file saved from
                // one format loads back under it only while that format is still current.
                System.Windows.Clipboard.SetData(format, tData);
                logger.Debug("Данные из файла помещены в буфер");
            }
            else
            {
                logger.Warn("Файл не найден.");
            }
        }

        /// <summary>
        /// Помещает данные из массива байт в буфер
        /// </summary>
        /// <param name="byteArray">Массив байт</param>
        /// <param name="f">Формат</param>
        public static void LoadClipboardFromBytes(byte[] byteArray, string f)
        {
            // Cleared before the null check, so a null array also empties the clipboard.
            Clear();
            if (byteArray != null)
            {
                // добавим в буфер данные из контейнера
                var tData = new MemoryStream(byteArray);
                System.Windows.Clipboard.SetData(f, tData);
                logger.Debug("Данные из массива байт помещены в буфер");
            }
            else
            {
                logger.Warn("Массив байт пуст");
            }
        }

        /// <summary>
        /// Помещает данные в буфер
        /// </summary>
        public static void Flush()
        {
            // Flush keeps the data on the clipboard after this process has released it.
            System.Windows.Clipboard.Flush();
        }

    }
}
