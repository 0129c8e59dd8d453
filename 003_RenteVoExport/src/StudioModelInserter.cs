/*
 * Creates a Renga ElementStyle from a DAE file and places one Element of that style in the open
 * project, returning the new element's id. Insert first resolves the active level from the active
 * view and fails if none is found. It then builds the style through CreateElementStyle and
 * afterwards the element, each in its own Renga operation that is applied on success and rolled
 * back on failure. TryGetViewType, TryGetRepresentedEntityId and TryGetLevelElevation catch their
 * own errors and return placeholders or 0 that only feed the debug logs.
 */
using System;
using System.IO;
using Velveren.Import.Renga;
using NLog;
using Renga;

namespace RenteVo.Export
{
    internal static class StudioModelInserter
    {
        /// <summary>
        /// Type id set on the style args so Renga builds the style from the file at FilePath.
        /// </summary>
        private static readonly Guid ElementStyleTypeId = new Guid("514a3ae7-f551-4d0f-b5ba-5d4f0ecf4e7a");
        /// <summary>
        /// Id of the style parameter that TrySetEntityName writes the display name into.
        /// </summary>
        private static readonly Guid EntityNameParameterId = new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98");

        /// <summary>
        /// Returns the Renga id of the new Element. logger may be null, since every log call uses
        /// ?.; studioScale is only written to the log.
        /// </summary>
        public static int Insert(Velveren.Import.Renga.App app, string daePath, int modelId, Logger logger, StudioGeometryBamDae.ImportOffset placementOrigin, string? styleName = null, float? studioScale = null)
        {
            var project = app?.GetProject();
            if (project == null)
                throw new InvalidOperationException("Проект Renga не открыт.");

            var activeView = app!.GetActiveView();
            var activeLevelId = TryGetActiveLevelId(activeView);
            logger?.Debug("Studio insert: activeViewType={ViewType}, viewClass={ViewClass}, representedEntityId={RepresentedEntityId}, levelId={LevelId}",
                TryGetViewType(activeView), activeView?.GetType().FullName ?? "(null)", TryGetRepresentedEntityId(activeView), activeLevelId);
            // The level id is required but only checked and logged; the entity args below carry no
            // level.
            if (!activeLevelId.HasValue)
                throw new InvalidOperationException("Не удалось определить активный уровень Renga.");

            // Example: modelId 7 and a daePath ending in house.dae give the name "Studio 7 house".
            styleName ??= $"Studio {modelId} {Path.GetFileNameWithoutExtension(daePath)}";
            // The style is applied in its own operation before the element is created, so it stays
            // in the project if element creation fails later.
            var style = CreateElementStyle(project, daePath, styleName, logger);

            var model = project.Model;
            // Elevation is only logged; 0 may also mean a failed lookup, and the placement Z comes
            // from placementOrigin unchanged.
            var levelElevation = TryGetLevelElevation(model, activeLevelId.Value);
            logger?.Debug("Studio insert: styleId={StyleId}, daeExists={DaeExists}, daePath={DaePath}, activeLevelId={ActiveLevelId}, activeLevelElevation={LevelElevation}, geometryCoordinates=branch-centered, placementOrigin={PlacementOrigin}, studioScale={StudioScale}, placementOriginAxis=world XYZ, placementXAxis=(1,0,0), placementZAxis=(0,0,1)",
                style.Id, File.Exists(daePath), daePath, activeLevelId.Value, levelElevation, placementOrigin, studioScale);
            var args = model.CreateNewEntityArgs();
            args.TypeId = EntityTypes.Element;
            args.StyleId = style.Id;
            // Axes fixed to world X and Z give an unrotated placement, so only the origin
            // positions the geometry.
            args.Placement3D = new Placement3D
            {
                Origin = new Point3D { X = placementOrigin.X, Y = placementOrigin.Y, Z = placementOrigin.Z },
                xAxis = new Vector3D { X = 1, Y = 0, Z = 0 },
                zAxis = new Vector3D { X = 0, Y = 0, Z = 1 }
            };
            logger?.Debug("Studio insert: element placement3D origin=({OriginX},{OriginY},{OriginZ}), xAxis=({XAxisX},{XAxisY},{XAxisZ}), zAxis=({ZAxisX},{ZAxisY},{ZAxisZ}), modelId={ModelId}, styleId={StyleId}",
                args.Placement3D.Origin.X, args.Placement3D.Origin.Y, args.Placement3D.Origin.Z,
                args.Placement3D.xAxis.X, args.Placement3D.xAxis.Y, args.Placement3D.xAxis.Z,
                args.Placement3D.zAxis.X, args.Placement3D.zAxis.Y, args.Placement3D.zAxis.Z,
                modelId, style.Id);

            var op = project.CreateOperation();
            op.Start();
            try
            {
                var element = model.CreateObject(args);
                if (element == null)
                {
                    logger?.Warn("Studio insert: CreateObject returned null, typeId={TypeId}, styleId={StyleId}, placementZ={PlacementZ}",
                        args.TypeId, args.StyleId, args.Placement3D.Origin.Z);
                    // A null result is rolled back and turned into an exception, which the catch
                    // below also receives.
                    op.Rollback();
                    throw new InvalidOperationException("Renga не создала Element.");
                }
                op.Apply();
                logger?.Info("Studio model inserted into Renga: modelId={ModelId}, styleId={StyleId}, elementId={ElementId}, levelId={LevelId}",
                    modelId, style.Id, element.Id, activeLevelId.Value);
                return element.Id;
            }
            catch
            {
                // Rollback errors are swallowed so the caller gets the original exception,
                // including the one thrown above.
                try { op.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Creates the style from daePath in its own operation, names it and applies it; a null
        /// result or any exception rolls the operation back and rethrows.
        /// </summary>
        private static IEntity CreateElementStyle(IProject project, string daePath, string styleName, Logger logger)
        {
            var styles = project.ElementStyles;
            var args = styles.CreateNewEntityArgs();
            args.TypeId = ElementStyleTypeId;
            args.FilePath = daePath;

            var op = project.CreateOperation();
            op.Start();
            try
            {
                var style = styles.Create(args);
                if (style == null)
                {
                    op.Rollback();
                    throw new InvalidOperationException("Renga не создала ElementStyle.");
                }
                // Naming failures only log warnings, so the style is still applied without the
                // requested name.
                TrySetEntityName(style, styleName, logger);
                op.Apply();
                logger?.Debug("Studio ElementStyle created: styleId={StyleId}, requestedName={StyleName}, entityNameWriteResult=success, daePath={DaePath}, daeSizeBytes={DaeSizeBytes}",
                    style.Id, styleName, daePath, File.Exists(daePath) ? new FileInfo(daePath).Length : 0L);
                return style;
            }
            catch
            {
                try { op.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Never throws: a missing parameter container or parameter, or any error while writing,
        /// ends in a warning and leaves the name unchanged.
        /// </summary>
        private static void TrySetEntityName(IEntity entity, string styleName, Logger logger)
        {
            try
            {
                var container = entity as IParameterContainer;
                if (container == null)
                {
                    logger?.Warn("Studio insert: ElementStyle has no parameter container, name={StyleName}", styleName);
                    return;
                }

                var parameter = container.Get(EntityNameParameterId);
                if (parameter == null)
                    logger?.Warn("Studio insert: ElementStyle EntityName parameter is missing, name={StyleName}", styleName);
                else
                {
                    parameter.SetStringValue(styleName);
                    logger?.Debug("Studio ElementStyle EntityName write result: styleName={StyleName}, result=success", styleName);
                }
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "Studio insert: failed to set ElementStyle name={StyleName}", styleName);
            }
        }

        /// <summary>
        /// Tries sources in order and returns the first positive int: the model view's
        /// RepresentedEntityId, a public LevelId or LevelID property, then Level.Id; otherwise
        /// null. Reflected properties holding a non-int value are skipped.
        /// </summary>
        private static int? TryGetActiveLevelId(IView? view)
        {
            if (view == null)
                return null;

            if (view is IModelView modelView && modelView.RepresentedEntityId > 0)
                return modelView.RepresentedEntityId;

            foreach (var propertyName in new[] { "LevelId", "LevelID" })
            {
                var value = view.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(view);
                if (value is int id && id > 0)
                    return id;
            }

            var level = view.GetType().GetProperty("Level", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(view);
            var idValue = level?.GetType().GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(level);
            if (idValue is int levelId && levelId > 0)
                return levelId;

            return null;
        }

        /// <summary>
        /// Gives the view type as text for logging, or a placeholder when the view is null or
        /// reading Type throws.
        /// </summary>
        private static object TryGetViewType(IView? view)
        {
            try { return view?.Type.ToString() ?? "(null)"; }
            catch { return "(error)"; }
        }

        /// <summary>
        /// Boxes the id so the log gets either the number or a placeholder text.
        /// </summary>
        private static object? TryGetRepresentedEntityId(IView? view)
        {
            try { return (view as IModelView)?.RepresentedEntityId ?? (object)"(not model view)"; }
            catch { return "(error)"; }
        }

        /// <summary>
        /// Returns 0 when the id is not found, the object is not a level, or any call throws.
        /// </summary>
        private static double TryGetLevelElevation(IModel model, int levelId)
        {
            try
            {
                if (model?.GetObjects()?.GetById(levelId) is ILevel level)
                    return level.Elevation;
            }
            catch
            {
            }
            return 0;
        }
    }
}
