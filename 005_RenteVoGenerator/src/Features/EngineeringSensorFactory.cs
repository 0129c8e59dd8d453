using RenteVo.Generator.BIM;
using RenteVo.Generator.Models;
using NLog;
using Renga;
using System;
using System.Collections.Generic;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Фабрика для создания датчиков контроля параметров среды (температура, влажность).
    /// Создает локальные полигональные контролы в виде круглых платформ (floors) на заданном уровне.
    /// </summary>
    public class EngineeringSensorFactory
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IApplication _app;
        private readonly FloorObjectFactory _floorFactory;
        private readonly PolygonContourProcessor _contourProcessor;

        public EngineeringSensorFactory(IApplication app, FloorObjectFactory floorFactory, PolygonContourProcessor contourProcessor)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _floorFactory = floorFactory ?? throw new ArgumentNullException(nameof(floorFactory));
            _contourProcessor = contourProcessor ?? throw new ArgumentNullException(nameof(contourProcessor));
        }

        /// <summary>
        /// Создает круглые локальные platform-полигоны контрольных датчиков на заданном уровне.
        /// </summary>
        /// <param name="centers">Центры датчиков в мм.</param>
        /// <param name="levelId">Целевой уровень (например, первый этаж).</param>
        /// <param name="verticalOffsetMm">Отступ по высоте от уровня, мм.</param>
        /// <param name="radiusMm">Эффективный радиус платформы, мм.</param>
        /// <param name="materialId">ID материала платформы.</param>
        /// <returns>Количество успешно созданных датчиков.</returns>
        public int CreateSensorControlsBatch(IReadOnlyList<(double X, double Y)> centers, int levelId, double verticalOffsetMm, double radiusMm, int materialId)
        {
            // Null or empty centers, a non-positive level id, or a missing model all return 0
            // without touching the factory's batch state.
            if (centers == null || centers.Count == 0) return 0;
            if (levelId <= 0) return 0;
            // A radius of 0.001 mm or less returns 0 before any operation starts, so nothing is
            // created or cleared.
            if (radiusMm <= 0.001) return 0;

            var model = _app?.Project?.Model;
            if (model == null) return 0;

            // Сбрасываем состояние батч-вставки
            _floorFactory.BatchCreatedFloorIds.Clear();
            // The factory's batch lists are shared state: after this call BatchCreatedFloorIds
            // holds exactly the ids created by this batch.
            _floorFactory.BatchCreatedOpeningIds.Clear();
            _floorFactory.PostProcessingAlreadyApplied = false;

            int createdCount = 0;
            // The operation is tied to the model id; if the project cannot create one, the batch
            // state has already been reset but no floors are made.
            var operation = _app.Project?.CreateOperationWithUndo(model.Id);
            if (operation == null) return 0;

            operation.Start();
            try
            {
                foreach (var center in centers)
                {
                    double cx = center.X;
                    double cy = center.Y;

                    // Параметры для создания плоскости строго на заданном уровне
                    var floorParams = new FloorGridParameters
                    {
                        VerticalOffset = verticalOffsetMm,
                        MaterialId = materialId,
                        Thickness = 0.0,
                        RoundingRadius = 0.0,
                        ControlType = "sensors",
                        LightFloodMode = true,
                        MaskEmptyCells = false
                    };

                    var floorData = _contourProcessor.CircleToFloor((cx, cy), radiusMm, floorParams);
                    if (floorData != null)
                    {
                        int floorId = _floorFactory.CreateFloorObjectInternal(model, floorData, levelId);
                        // Only positive ids count toward the returned total, so the result can be
                        // smaller than centers.Count.
                        if (floorId > 0)
                        {
                            _floorFactory.BatchCreatedFloorIds.Add(floorId);
                            createdCount++;
                        }
                    }
                }

                // Apply commits every floor created in the loop as one undoable step; a floor that
                // returns an id of zero or less is skipped without stopping the batch.
                operation.Apply();
            }
            catch
            {
                // A failure during rollback is only logged, so the original exception is the one
                // rethrown to the caller.
                try { operation.Rollback(); } catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                throw;
            }

            return createdCount;
        }
    }
}
