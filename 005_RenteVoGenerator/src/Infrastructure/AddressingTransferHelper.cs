using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.Geometry;

namespace RenteVo.Generator.Infrastructure
{
    /// <summary>
    /// Вспомогательные методы для переноса адресации (Кабинет, Направление, Адрес) на создаваемые объекты.
    /// </summary>
    public static class AddressingTransferHelper
    {
        /// <summary>
        /// Определить значения адресации для многоугольника (КУ или зона):
        /// приоритет — исходный объект внутри полигона, иначе ближайший к центроиду многоугольника исходный объект.
        /// </summary>
        /// <param name="outline">Контур многоугольника в координатах модели</param>
        /// <param name="sources">Список исходных объектов с адресацией: X, Y, Cabinet, Lineage, Device</param>
        /// <returns>(cabinet, lineage, device) — значения для назначения на многоугольник</returns>
        public static (string cabinet, string lineage, string device) ResolveSourceForPolygon(
            List<(double X, double Y)> outline,
            List<(double X, double Y, string Cabinet, string Lineage, string Device)> sources)
        {
            // With no sources the result is the default tuple, so all three values are null.
            if (sources == null || sources.Count == 0)
                return default;

            // With fewer than three points there is no area, so the first source is used without
            // any geometry.
            if (outline == null || outline.Count < 3)
                return (sources[0].Cabinet, sources[0].Lineage, sources[0].Device);

            var centroid = PolygonOperations.PolygonCentroid(outline);

            // Первый приоритет: сэмпл внутри полигона
            var inside = sources
                .Where(f => PolygonOperations.PointInPolygon(outline, f.X, f.Y))
                .ToList();

            if (inside.Count > 0)
            {
                // Если несколько внутри, выбираем ближайший к центроиду многоугольника
                var best = inside.OrderBy(f => DistanceSquared((f.X, f.Y), centroid)).First();
                return (best.Cabinet, best.Lineage, best.Device);
            }

            // Второй приоритет: ближайший исходный объект к центроиду многоугольника
            var nearest = sources.OrderBy(f => DistanceSquared((f.X, f.Y), centroid)).First();
            return (nearest.Cabinet, nearest.Lineage, nearest.Device);
        }

        /// <summary>
        /// Определить значения адресации для точки (светильник): ближайший исходный объект.
        /// </summary>
        /// <param name="x">Координата X точки</param>
        /// <param name="y">Координата Y точки</param>
        /// <param name="sources">Список исходных объектов с адресацией</param>
        /// <returns>(cabinet, lineage, device) — значения для назначения на светильник</returns>
        public static (string cabinet, string lineage, string device) ResolveSourceForPoint(
            double x, double y,
            List<(double X, double Y, string Cabinet, string Lineage, string Device)> sources)
        {
            if (sources == null || sources.Count == 0)
                return default;

            var pt = (x, y);
            // Distances are compared squared, which keeps the same order as true distance without
            // a square root.
            var nearest = sources.OrderBy(f => DistanceSquared((f.X, f.Y), pt)).First();
            return (nearest.Cabinet, nearest.Lineage, nearest.Device);
        }

        /// <summary>
        /// Применить адресацию к контролу (properties + parameters).
        /// Проверяет несколько синонимов для каждого поля.
        /// </summary>
        /// <param name="control">Созданный контрол</param>
        /// <param name="cabValue">Значение для поля "Кабинет"</param>
        /// <param name="linValue">Значение для поля "Направление"</param>
        /// <param name="devValue">Значение для поля "Адрес"</param>
        /// <param name="cabSynonyms">Синонимы имени поля кабинета</param>
        /// <param name="linSynonyms">Синонимы имени поля направления</param>
        /// <param name="devSynonyms">Синонимы имени поля адреса</param>
        public static void ApplyAddressingToControl(
            IModelObject control,
            string cabValue, string linValue, string devValue,
            string[] cabSynonyms, string[] linSynonyms, string[] devSynonyms)
        {
            // The values are passed on as they are, so a blank value for one field is still handed
            // to the helper for that field.
            if (control == null) return;

            // Нечего переносить — выходим
            if (string.IsNullOrWhiteSpace(cabValue) &&
                string.IsNullOrWhiteSpace(linValue) &&
                string.IsNullOrWhiteSpace(devValue))
                return;

            // A null synonym list becomes empty, so that field is simply not matched.
            cabSynonyms = cabSynonyms ?? Array.Empty<string>();
            linSynonyms = linSynonyms ?? Array.Empty<string>();
            devSynonyms = devSynonyms ?? Array.Empty<string>();

            // Properties
            try
            {
                var props = control.GetProperties();
                if (props != null)
                {
                    RengaPropertyHelper.ApplyValueBySynonymsToProperties(props, cabSynonyms, cabValue);
                    RengaPropertyHelper.ApplyValueBySynonymsToProperties(props, linSynonyms, linValue);
                    RengaPropertyHelper.ApplyValueBySynonymsToProperties(props, devSynonyms, devValue);
                }
            }
            catch { }

            // Parameters
            try
            {
                var pars = control.GetParameters();
                if (pars != null)
                {
                    RengaPropertyHelper.ApplyValueBySynonymsToParameters(pars, cabSynonyms, cabValue);
                    RengaPropertyHelper.ApplyValueBySynonymsToParameters(pars, linSynonyms, linValue);
                    RengaPropertyHelper.ApplyValueBySynonymsToParameters(pars, devSynonyms, devValue);
                }
            }
            catch { }
        }

        /// <summary>Вычислить квадрат расстояния между двумя точками в плане.</summary>
        internal static double DistanceSquared((double X, double Y) a, (double X, double Y) b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }
    }
}
