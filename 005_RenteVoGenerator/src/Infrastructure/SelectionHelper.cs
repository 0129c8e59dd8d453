using System;
using System.Collections.Generic;
using Renga;

namespace RenteVo.Generator.Infrastructure
{
    /// <summary>
    /// Вспомогательные методы для работы с выделением в приложении Renga.
    /// </summary>
    public static class SelectionHelper
    {
        /// <summary>
        /// Возвращает идентификаторы выбранных объектов модели в окне Renga.
        /// Метод безопасен для вызова при отсутствии выбора или недоступном API выделения.
        /// </summary>
        public static List<int> GetSelectedObjectIds(IApplication app)
        {
            // The result is never null; an empty list means nothing is selected or the selection
            // could not be read.
            var result = new List<int>();
            if (app?.Selection == null)
                return result;

            try
            {
                var selectedObjects = app.Selection.GetSelectedObjects();

                // Текущий AwRenga7.Interop представляет выделение как int[].
                // Оставляем универсальный обход на случай числового массива или коллекции:
                // дополнительный код не мешает другим версиям API Renga.
                if (selectedObjects == null)
                    return result;

                // Arrays are also IEnumerable, so an int[] is handled here and the Array branch
                // below is not reached for it.
                if (selectedObjects is System.Collections.IEnumerable enumerable)
                {
                    foreach (object item in enumerable)
                    {
                        // Convert.ToInt32 throws on a non-numeric item, and the catch then returns
                        // the ids collected up to that point.
                        result.Add(Convert.ToInt32(item));
                    }
                    return result;
                }

                if (selectedObjects is Array array)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        result.Add(Convert.ToInt32(array.GetValue(i)));
                    }
                }
            }
            catch
            {
                // Если текущая версия Renga не поддерживает такой способ чтения выделения,
                // выполняем команду без учёта выделения
            }

            // After an error the list may be partial rather than empty.
            return result;
        }
    }
}
