/*
 * Reads each selected object's height relative to its level and globally, and moves objects
 * vertically so their local Z becomes zero inside one undoable Renga operation. ReadZ classifies
 * every object through ReadOne into a Placement or Baseline3D source, or a skip reason, caching
 * level elevations per call. ResetZ uses those reads to sort objects into skipped, already-zero
 * and to-move. ResetOne then shifts each object and checks that no offset-like parameter changed,
 * reverting the object or aborting the whole operation otherwise. ResetLevelOffset instead zeroes
 * the offset parameter directly, and LevelMetricsService is the public wrapper mapping results to
 * LevelResetResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Modules.ResetZ
{
    /// <summary>
    /// Чтение и сброс глобальной Z-отметки объекта Renga.
    /// </summary>
    internal static class ResetZService
    {
        /// <summary>
        /// Class-scoped NLog logger used for debug, warning and summary lines of both read and
        /// reset paths.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        // GUID параметра «Отступ от уровня».
        private static readonly Guid VerticalOffsetId = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        // Параметр «Высота пробивки над уровнем» у 2D отверстий — ведёт себя как отступ от уровня.
        private static readonly Guid HoleVerticalOffsetId = new Guid("3bb2c73c-70c8-48de-a4c2-e00634bef4a3");

        /// <summary>Считать данные по объектам. Не меняет модель.</summary>
        public static List<ZObjectInfo> ReadZ(Renga.IProject project, IEnumerable<int> objectIds)
        {
            // Returns an empty list when the project, model, object collection or id list is null;
            // nothing here writes to the model.
            var list = new List<ZObjectInfo>();
            var objects = project?.Model?.GetObjects();
            if (objects == null || objectIds == null) return list;

            // One cache per call, so each level's elevation is looked up at most once however many
            // selected objects share it.
            var levelCache = new Dictionary<int, double>();
            // Distinct keeps the first occurrence of each id, so duplicates in the selection
            // produce a single entry.
            foreach (var id in objectIds.Distinct())
            {
                Renga.IModelObject obj = null;
                // A failing lookup leaves obj null, and ReadOne turns that into an entry with a
                // "not found" reason rather than dropping the id.
                try { obj = objects.GetById(id); } catch { /* объект мог быть удалён */ }

                list.Add(ReadOne(obj, id, objects, levelCache));
            }

            return list;
        }

        /// <summary>
        /// Прочитать «отступ от уровня» (вертикальный параметр) и локальный Z объекта.
        /// Переиспользует ту же логику офсета и Z, что и ResetZ. Не меняет модель.
        /// </summary>
        internal static LevelMetrics ReadLevelMetrics(Renga.IModelObject obj, Renga.IModelObjectCollection objects, Dictionary<int, double> levelElevations)
        {
            // A null cache is replaced by a fresh local one; a caller's dictionary is filled with
            // elevations only when one is passed in.
            if (levelElevations == null) levelElevations = new Dictionary<int, double>();
            return new LevelMetrics
            {
                LevelOffsetMm = ReadVerticalOffset(obj),
                LocalZMm = ReadLocalZ(obj, objects, levelElevations)
            };
        }

        /// <summary>
        /// Вертикальный параметр «отступ от уровня» объекта в мм, либо null, если его нет.
        /// </summary>
        internal static double? ReadVerticalOffset(Renga.IModelObject obj)
        {
            // Reads only the VerticalOffsetId parameter, not the hole offset parameter that
            // SnapshotOffsets also tracks.
            return TryReadVerticalOffset(obj);
        }

        /// <summary>Локальный Z объекта относительно его уровня, либо null, если его нет.</summary>
        internal static double? ReadLocalZ(Renga.IModelObject obj, Renga.IModelObjectCollection objects, Dictionary<int, double> levelElevations)
        {
            // The id only labels the ZObjectInfo; it stays 0 when obj is null or reading Id
            // throws, and ReadOne then reports LocalZ as null.
            if (levelElevations == null) levelElevations = new Dictionary<int, double>();
            int id = 0;
            try { if (obj != null) id = obj.Id; } catch { }
            return ReadOne(obj, id, objects, levelElevations).LocalZ;
        }

        /// <summary>
        /// Прочитать вертикальный параметр (VerticalOffset) у объекта.
        /// Возвращает null, если параметра нет или он не числовой.
        /// </summary>
        private static double? TryReadVerticalOffset(Renga.IModelObject obj)
        {
            // Integer values are widened to double; any exception from the parameter API also
            // yields null.
            if (obj == null) return null;
            try
            {
                var pc = obj.GetParameters();
                if (pc == null || !pc.Contains(VerticalOffsetId)) return null;
                var param = pc.Get(VerticalOffsetId);
                if (param == null) return null;

                switch (param.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        return param.GetIntValue();

                    case Renga.ParameterValueType.ParameterValueType_Double:
                        return param.GetDoubleValue();

                    default:
                        return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks run in a fixed order: missing object, level, not level-bound, then placement,
        /// then 3D baseline, then 2D baseline. Every skip path leaves Kind as None with a
        /// SkipReason, so CanReset is false; only the two readable sources set Kind, and they do so
        /// after both Z values.
        /// </summary>
        private static ZObjectInfo ReadOne(Renga.IModelObject obj, int id, Renga.IModelObjectCollection objects, Dictionary<int, double> levelElevations)
        {
            var info = new ZObjectInfo { Id = id, Kind = ZSourceKind.None };
            if (obj == null)
            {
                info.SkipReason = "объект не найден в модели";
                return info;
            }

            try { info.Name = obj.Name; } catch { }

            // Уровни и явно неподдерживаемые типы — пропускаем с понятной причиной.
            if (obj is Renga.ILevel)
            {
                info.SkipReason = "уровень — у него нет размещения относительно уровня";
                return info;
            }

            // Levels are rejected just before this check, so they get their own reason rather than
            // this one.
            if (!(obj is Renga.ILevelObject levelObject))
            {
                info.SkipReason = "объект не привязан к уровню (нет ILevelObject)";
                return info;
            }

            // LevelId stays 0 when the property throws, and GetLevelElevation then treats the
            // elevation as 0.
            try { info.LevelId = levelObject.LevelId; } catch { }
            info.LevelElevation = GetLevelElevation(objects, info.LevelId, levelElevations);

            // 1) Размещение (большинство ограждающих конструкций): GetPlacement/SetPlacement.
            Renga.IPlacement3D placement = null;
            try { placement = levelObject.GetPlacement(); } catch { placement = null; }
            if (placement != null)
            {
                try
                {
                    // Placement origin Z is already relative to the level; for example, a level at
                    // 3000 and origin Z 150 give LocalZ 150 and GlobalZ 3150.
                    info.LocalZ = placement.Origin.Z;
                    info.GlobalZ = info.LevelElevation + info.LocalZ.Value;
                    info.Kind = ZSourceKind.Placement;
                    return info;
                }
                catch (Exception ex)
                {
                    // A failed placement read is only logged, and the object falls through to the
                    // baseline check below.
                    _logger.Debug(ex, "ResetZ: read placement failed id={0}", id);
                }
            }

            // 2) 3D базовая линия (перемычки, отверстия, проемы): GetBaselineInCS в системе начала ИП.
            var baseline3D = obj as Renga.IBaseline3DObject;
            if (baseline3D != null)
            {
                try
                {
                    // The baseline is read in a frame identical to the global one (origin at zero,
                    // standard axes), so point coordinates are global.
                    var globalCs = CreatePlacement3D(0);
                    var curve = baseline3D.GetBaselineInCS(globalCs);
                    if (curve != null)
                    {
                        var begin = curve.GetBeginPoint();
                        // Only the begin point is used; for example, begin Z 3200 on a level at
                        // 3000 gives GlobalZ 3200 and LocalZ 200.
                        info.GlobalZ = begin.Z;
                        info.LocalZ = begin.Z - info.LevelElevation;
                        info.Kind = ZSourceKind.Baseline3D;
                        return info;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "ResetZ: read baseline3D failed id={0}", id);
                }
            }

            // 3) 2D базовая линия: высота задаётся свойством «Отступ от уровня».
            if (obj is Renga.IBaseline2DObject)
            {
                // Recognised but not resettable here; ResetLevelOffset is the path that changes
                // that parameter.
                info.SkipReason = "Z задаётся только параметром «Отступ от уровня» (2D базовая линия)";
                return info;
            }

            info.SkipReason = "у объекта нет размещения / базовой линии";
            return info;
        }

        /// <summary>
        /// Level ids of zero or below give 0 without touching the cache. A failed lookup or a
        /// non-level object also caches 0, so it is not retried within the same cache.
        /// </summary>
        private static double GetLevelElevation(Renga.IModelObjectCollection objects, int levelId, Dictionary<int, double> cache)
        {
            if (levelId <= 0) return 0;
            if (cache.TryGetValue(levelId, out var cached)) return cached;

            double elevation = 0;
            try
            {
                if (objects.GetById(levelId) is Renga.ILevel level)
                    elevation = level.Elevation;
            }
            catch { }

            cache[levelId] = elevation;
            return elevation;
        }

        /// <summary>
        /// Сбросить глобальную Z-отметку выбранных объектов: вертикальный сдвиг до нуля,
        /// без изменения плановых координат и горизонтальной ориентации.
        /// </summary>
        public static ResetZResult ResetZ(Renga.IProject project, IList<int> objectIds)
        {
            // Requested counts the ids exactly as passed, duplicates included, while ReadZ below
            // works on distinct ids.
            var result = new ResetZResult { Requested = objectIds?.Count ?? 0 };

            var model = project?.Model;
            var objects = model?.GetObjects();
            // Both guards set Error and leave Success false without creating any operation.
            if (objects == null) { result.Error = "Проект не открыт"; return result; }
            if (objectIds == null || objectIds.Count == 0) { result.Error = "Нет выделенных объектов"; return result; }

            // Сначала читаем фактическое состояние всех объектов: считаем, сколько из них уже
            // на нуле, сколько в принципе можно сбросить.
            var infos = ReadZ(project, objectIds);

            var toMove = new List<ZObjectInfo>();
            foreach (var info in infos)
            {
                // Skip entries read "Name (#id): reason", with a generic reason when none was
                // recorded.
                if (!info.CanReset)
                {
                    result.Skipped.Add(Describe(info) + ": " + (info.SkipReason ?? "не поддерживается"));
                    continue;
                }

                // Страховка от погрешности: меньше 0,01 мм не сдвигаем.
                if (Math.Abs(info.LocalZ.Value) < ResetZConstants.Z_TOLERANCE_MM)
                {
                    // Already-zero objects count toward success but are neither moved nor listed
                    // as skipped.
                    result.AlreadyZero++;
                    continue;
                }

                toMove.Add(info);
            }

            // When nothing needs moving, no operation is created, so no empty undo step appears;
            // the result is still a success.
            if (toMove.Count == 0)
            {
                result.Success = true;
                return result;
            }

            // Renga‑операция — «все или ничего»: ошибка одного объекта не оставляет
            // проект в полу‑сдвинутом состоянии.
            var op = project.CreateOperationWithUndo(model.Id);
            if (op == null) { result.Error = "Не удалось создать операцию в модели"; return result; }

            // applied decides whether the finally rolls back; fatal marks a rollback of the whole
            // batch caused by a parameter that could not be restored.
            bool applied = false;
            bool fatal = false;
            op.Start();
            try
            {
                // Objects are fetched again by id because ReadZ returns only ids; one that
                // vanished in between is recorded as skipped, and the loop continues.
                foreach (var info in toMove)
                {
                    Renga.IModelObject obj = null;
                    try { obj = objects.GetById(info.Id); } catch { }
                    if (obj == null) { result.Skipped.Add(Describe(info) + ": объект не найден"); continue; }

                    // Skipped needs no action here because ResetOne has already recorded the
                    // reason; Fatal stops the loop at once.
                    var outcome = ResetOne(obj, info, result);
                    if (outcome == ResetOutcome.Moved)
                        result.Moved++;
                    else if (outcome == ResetOutcome.Fatal)
                    {
                        fatal = true;
                        break;
                    }
                }

                // The operation is applied only when nothing was fatal and at least one object
                // moved; a batch where every object was skipped is rolled back.
                if (!fatal && result.Moved > 0)
                {
                    op.Apply();
                    applied = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ResetZ: operation failed");
                result.Error = "Ошибка при сбросе Z: " + ex.Message;
            }
            finally
            {
                if (!applied)
                {
                    // Откат незавершённой операции: ничего не применяем.
                    try { op.Rollback(); } catch { }
                }
            }

            // After a fatal abort the rollback has discarded all moves, so Moved is reset to 0 and
            // Success stays false.
            if (fatal)
            {
                result.Moved = 0;
                result.Error = "Операция отменена целиком: не удалось восстановить параметр «Отступ от уровня» после отката объекта";
                return result;
            }

            // With no error the result is a success even when objects were skipped. With an error,
            // Moved is kept only if Apply had already succeeded, for example when Apply itself
            // threw.
            if (result.Error == null)
                result.Success = true;
            else
                result.Moved = applied ? result.Moved : 0;

            foreach (var warning in result.Warnings) _logger.Warn("ResetZ warning: {0}", warning);
            foreach (var skipped in result.Skipped) _logger.Info("ResetZ skipped: {0}", skipped);
            _logger.Info("ResetZ: requested={0} moved={1} alreadyZero={2} skipped={3}",
                result.Requested, result.Moved, result.AlreadyZero, result.Skipped.Count);
            return result;
        }

        /// <summary>
        /// Прямой сброс только параметра «Отступ от уровня», без страховки по локальному Z.
        /// </summary>
        internal static ResetZResult ResetLevelOffset(Renga.IProject project, IList<int> objectIds)
        {
            // Unlike ResetZ, there is no pre-read or position check. Ids are deduplicated in the
            // loop, and a failure on one object is caught and recorded as skipped, so it does not
            // abort the others. Only the VerticalOffsetId parameter is touched.
            var result = new ResetZResult { Requested = objectIds?.Count ?? 0 };

            var model = project?.Model;
            var objects = model?.GetObjects();
            if (objects == null) { result.Error = "Проект не открыт"; return result; }
            if (objectIds == null || objectIds.Count == 0) { result.Error = "Нет выделенных объектов"; return result; }

            var op = project.CreateOperationWithUndo(model.Id);
            if (op == null) { result.Error = "Не удалось создать операцию в модели"; return result; }

            bool applied = false;
            op.Start();
            try
            {
                foreach (var id in objectIds.Distinct())
                {
                    try
                    {
                        Renga.IModelObject obj = null;
                        try { obj = objects.GetById(id); } catch { }
                        if (obj == null) { result.Skipped.Add("#" + id + ": объект не найден"); continue; }

                        Renga.IParameterContainer pc = null;
                        try { pc = obj.GetParameters(); } catch { }
                        if (pc == null || !pc.Contains(VerticalOffsetId))
                        {
                            result.Skipped.Add("#" + id + ": нет параметра «Отступ от уровня»");
                            continue;
                        }

                        var param = pc.Get(VerticalOffsetId);
                        // A read-only parameter is reported with the same text whether the
                        // parameter is null or simply not writable.
                        if (param == null || param.IsReadOnly)
                        {
                            result.Skipped.Add("#" + id + ": параметр только для чтения");
                            continue;
                        }

                        double value;
                        switch (param.ValueType)
                        {
                            case Renga.ParameterValueType.ParameterValueType_Int: value = param.GetIntValue(); break;
                            case Renga.ParameterValueType.ParameterValueType_Double: value = param.GetDoubleValue(); break;
                            default: result.Skipped.Add("#" + id + ": параметр не число"); continue;
                        }

                        // The offset compares with <= against OFFSET_TOLERANCE, whereas ResetZ
                        // compares local Z with < against Z_TOLERANCE_MM.
                        if (Math.Abs(value) <= ResetZConstants.OFFSET_TOLERANCE) { result.AlreadyZero++; continue; }

                        // The zero is written with the setter matching the parameter's stored
                        // type, int or double.
                        if (param.ValueType == Renga.ParameterValueType.ParameterValueType_Int)
                            param.SetIntValue(0);
                        else
                            param.SetDoubleValue(0);
                        result.Moved++;
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "ResetZ: level offset skip id={0}", id);
                        result.Skipped.Add("#" + id + ": Renga отклонил изменение");
                    }
                }

                // As in ResetZ, the operation is applied only when something changed; otherwise
                // the finally rolls it back.
                if (result.Moved > 0)
                {
                    op.Apply();
                    applied = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ResetZ: level offset reset failed");
                result.Error = "Ошибка при сбросе отступа от уровня: " + ex.Message;
            }
            finally
            {
                if (!applied)
                {
                    try { op.Rollback(); } catch { }
                }
            }

            // Moved is zeroed only when an error occurred before the operation was applied.
            if (result.Error == null)
                result.Success = true;
            else if (!applied)
                result.Moved = 0;

            return result;
        }

        /// <summary>
        /// Moved is counted by the caller, Skipped has already recorded its reason in the result,
        /// and Fatal makes the caller abandon and roll back the whole operation.
        /// </summary>
        private enum ResetOutcome { Moved, Skipped, Fatal }

        /// <summary>
        /// Applies one vertical shift and sets a revert closure for it, then compares offset-like
        /// parameters with the earlier snapshot. Changed parameters trigger a revert and a recheck,
        /// and if they still differ the result is Fatal. A final re-read only adds a warning and
        /// never changes the outcome.
        /// </summary>
        private static ResetOutcome ResetOne(Renga.IModelObject obj, ZObjectInfo info, ResetZResult result)
        {
            // Снимок «Отступ от уровня» ДО сдвига — чтобы не допустить побочного присваивания.
            var offsetsBefore = SnapshotOffsets(obj);

            Action revert;
            try
            {
                switch (info.Kind)
                {
                    case ZSourceKind.Placement:
                    {
                        var levelObject = (Renga.ILevelObject)obj;
                        var placement = levelObject.GetPlacement();
                        if (placement == null)
                        {
                            result.Skipped.Add(Describe(info) + ": нет размещения");
                            return ResetOutcome.Skipped;
                        }

                        // The copy is kept so the revert closure can restore the exact earlier
                        // placement.
                        var original = placement.GetCopy();
                        // Moving by the negated origin Z brings the placement to the level: origin
                        // Z 150 gives a shift of -150 and a new Z of 0, while X, Y and the axes
                        // stay unchanged.
                        double shift = -placement.Origin.Z;
                        placement.Move(new Renga.Vector3D { X = 0, Y = 0, Z = shift });
                        levelObject.SetPlacement(placement);
                        revert = () => levelObject.SetPlacement(original);
                        break;
                    }

                    case ZSourceKind.Baseline3D:
                    {
                        var baseline3D = (Renga.IBaseline3DObject)obj;
                        var globalCs = CreatePlacement3D(0);
                        var originalCurve = baseline3D.GetBaselineInCS(globalCs);
                        if (originalCurve == null)
                        {
                            result.Skipped.Add(Describe(info) + ": нет базовой линии");
                            return ResetOutcome.Skipped;
                        }

                        // Reading the curve in a frame raised by LocalZ lowers every point's Z by
                        // LocalZ. Writing it back as if it were global therefore drops the object
                        // by that amount: with LocalZ 200 and begin Z 3200, the curve reads 3000
                        // and is set at 3000, the level's elevation.
                        var cs = CreatePlacement3D(info.LocalZ.Value);
                        var moved = baseline3D.GetBaselineInCS(cs);
                        baseline3D.SetBaselineInCS(globalCs, moved);
                        // The revert writes back the curve read in the global frame before the
                        // change.
                        revert = () => baseline3D.SetBaselineInCS(globalCs, originalCurve);
                        break;
                    }

                    default:
                        result.Skipped.Add(Describe(info) + ": не поддерживается");
                        return ResetOutcome.Skipped;
                }
            }
            catch (Exception ex)
            {
                // The change threw, so the object counts as skipped. EnsureOffsetsUnchanged then
                // decides whether the partial write left a changed offset, which makes the result
                // Fatal.
                _logger.Debug(ex, "ResetZ: change failed id={0}", info.Id);
                result.Skipped.Add(Describe(info) + ": Renga отклонил изменение (" + ex.Message + ")");
                // Сам сеттер мог успеть записать часть параметров до сбоя — проверяем.
                return EnsureOffsetsUnchanged(obj, offsetsBefore, info, result) ? ResetOutcome.Skipped : ResetOutcome.Fatal;
            }

            // Правило страховки: параметры «Отступ от уровня» не должны измениться ни у кого.
            var offsetsAfter = SnapshotOffsets(obj);
            var changed = DiffOffsets(offsetsBefore, offsetsAfter);
            // Any offset change, even one Renga made as a side effect of the move, makes the
            // object be reverted; a revert that throws is only logged, and the recheck below
            // decides the outcome.
            if (changed.Count > 0)
            {
                try { revert(); } catch (Exception ex) { _logger.Warn(ex, "ResetZ: revert failed id={0}", info.Id); }

                if (!EnsureOffsetsUnchanged(obj, offsetsBefore, info, result))
                    return ResetOutcome.Fatal;

                result.Skipped.Add(Describe(info) + ": сброс меняет параметр отступа (" +
                                   string.Join(", ", changed) + ") — объект не изменён");
                return ResetOutcome.Skipped;
            }

            // Опциональная проверка: локальный Z ≈ 0?
            try
            {
                // A null collection is passed because the prefilled cache already answers the only
                // elevation lookup ReadOne would need.
                var check = ReadOne(obj, info.Id, null, new Dictionary<int, double> { { info.LevelId, info.LevelElevation } });
                if (check.LocalZ.HasValue && Math.Abs(check.LocalZ.Value) > ResetZConstants.Z_TOLERANCE_MM)
                    result.Warnings.Add(Describe(info) + $": после сброса локальный Z = {check.LocalZ.Value:0.##} мм (Renga скорректировал положение)");
            }
            catch { }

            return ResetOutcome.Moved;
        }

        /// <summary>
        /// Returns true when the current snapshot matches before; otherwise records a warning
        /// listing the changed parameter names and returns false.
        /// </summary>
        private static bool EnsureOffsetsUnchanged(Renga.IModelObject obj, Dictionary<string, double> before, ZObjectInfo info, ResetZResult result)
        {
            var after = SnapshotOffsets(obj);
            var changed = DiffOffsets(before, after);
            if (changed.Count == 0) return true;

            result.Warnings.Add(Describe(info) + ": параметр отступа изменился и не восстановился (" + string.Join(", ", changed) + ")");
            return false;
        }

        /// <summary>Снимок всех параметров «отступа от уровня»: ключ — имя, значение — мм.</summary>
        private static Dictionary<string, double> SnapshotOffsets(Renga.IModelObject obj)
        {
            // Keys are compared case-insensitively; each key is the display text (or API name, or
            // GUID when both are missing) plus "|" and the GUID, so two parameters with the same
            // text stay separate.
            var snapshot = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Renga.IParameterContainer pc = null;
            try { pc = obj.GetParameters(); } catch { }
            if (pc == null) return snapshot;

            Renga.IGuidCollection ids = null;
            try { ids = pc.GetIds(); } catch { }
            if (ids == null) return snapshot;

            // A failure on one parameter is ignored, and the loop moves on to the next;
            // non-numeric parameters are left out of the snapshot.
            for (int i = 0; i < ids.Count; i++)
            {
                try
                {
                    var id = ids.Get(i);
                    var param = pc.GetS(id.ToString());
                    if (param == null) continue;

                    string apiName = null;
                    try { apiName = Velveren.Import.Renga.Helper.GetParameterName(id); } catch { }
                    string text = null;
                    try { text = param.Definition?.Text; } catch { }

                    if (!IsOffsetParameter(id, apiName, text)) continue;

                    double value;
                    switch (param.ValueType)
                    {
                        case Renga.ParameterValueType.ParameterValueType_Int:
                            value = param.GetIntValue();
                            break;
                        case Renga.ParameterValueType.ParameterValueType_Double:
                            value = param.GetDoubleValue();
                            break;
                        default: continue;
                    }

                    var key = (string.IsNullOrEmpty(text) ? (apiName ?? id.ToString()) : text) + "|" + id;
                    snapshot[key] = value;
                }
                catch { }
            }

            return snapshot;
        }

        private static bool IsOffsetParameter(Guid guid, string apiName, string text)
        {
            // A parameter counts as an offset when it has either known GUID, an API name
            // containing "Offset", or display text containing either of the two substrings, all
            // compared case-insensitively.
            if (guid == VerticalOffsetId || guid == HoleVerticalOffsetId) return true;
            if (!string.IsNullOrEmpty(apiName) && apiName.IndexOf("Offset", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(text))
            {
                if (text.IndexOf("отступ", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (text.IndexOf("offset", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Only keys present before are checked: a value that moved beyond OFFSET_TOLERANCE or a
        /// key that disappeared counts as changed, while keys that newly appear are ignored. The
        /// name reported is the part before "|", so "Name|guid" is reported as "Name".
        /// </summary>
        private static List<string> DiffOffsets(Dictionary<string, double> before, Dictionary<string, double> after)
        {
            var changed = new List<string>();
            foreach (var kv in before)
            {
                if (!after.TryGetValue(kv.Key, out var now) || Math.Abs(now - kv.Value) > ResetZConstants.OFFSET_TOLERANCE)
                    changed.Add(kv.Key.Split('|')[0]);
            }
            return changed;
        }

        /// <summary>
        /// The frame differs from the global one only by a vertical origin shift of originZ, so
        /// plan coordinates and orientation are kept.
        /// </summary>
        private static Renga.Placement3D CreatePlacement3D(double originZ)
        {
            return new Renga.Placement3D
            {
                Origin = new Renga.Point3D { X = 0, Y = 0, Z = originZ },
                xAxis = new Renga.Vector3D { X = 1, Y = 0, Z = 0 },
                zAxis = new Renga.Vector3D { X = 0, Y = 0, Z = 1 }
            };
        }

        /// <summary>
        /// Gives "Name (#12)" when a name is present, "#12" otherwise, and just "#" for a null
        /// info.
        /// </summary>
        public static string Describe(ZObjectInfo info)
        {
            if (!string.IsNullOrWhiteSpace(info?.Name)) return $"{info.Name} (#{info.Id})";
            return $"#{info?.Id}";
        }
    }

    /// <summary>Публичная точка входа для чтения и сброса отметок относительно уровня.</summary>
    public static class LevelMetricsService
    {
        /// <summary>
        /// Thin public pass-through; the optional elevation cache behaves as in ReadLevelMetrics.
        /// </summary>
        public static LevelMetrics Read(Renga.IModelObject obj, Renga.IModelObjectCollection objects, Dictionary<int, double> levelElevations)
        {
            return ResetZService.ReadLevelMetrics(obj, objects, levelElevations);
        }

        public static double? ReadVerticalOffset(Renga.IModelObject obj)
        {
            return ResetZService.ReadVerticalOffset(obj);
        }

        public static double? ReadLocalZ(Renga.IModelObject obj, Renga.IModelObjectCollection objects, Dictionary<int, double> levelElevations)
        {
            return ResetZService.ReadLocalZ(obj, objects, levelElevations);
        }

        /// <summary>Сбросить высоту (локальный Z) через проверенный ResetZService — откат при сдвиге параметра.</summary>
        public static LevelResetResult ResetLocalZ(Renga.IProject project, IList<int> objectIds)
        {
            // Mapping keeps only the count of skipped objects and drops both the reasons and the
            // warnings list.
            return Map(ResetZService.ResetZ(project, objectIds));
        }

        /// <summary>Прямо обнулить параметр «Отступ от уровня», только он, без страховки по высоте.</summary>
        public static LevelResetResult ResetLevelOffset(Renga.IProject project, IList<int> objectIds)
        {
            return Map(ResetZService.ResetLevelOffset(project, objectIds));
        }

        /// <summary>
        /// A null result becomes a failure with Success false and an error text, but no counts.
        /// </summary>
        private static LevelResetResult Map(ResetZResult result)
        {
            if (result == null) return new LevelResetResult { Error = "Нет результата" };
            return new LevelResetResult
            {
                Success = result.Success,
                Error = result.Error,
                Requested = result.Requested,
                Moved = result.Moved,
                AlreadyZero = result.AlreadyZero,
                Skipped = result.Skipped?.Count ?? 0
            };
        }
    }

}
