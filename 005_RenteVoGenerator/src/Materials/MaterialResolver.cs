/*
 * Chooses layered materials from the current Renga project for generated floor-grid objects and
 * writes them onto those objects. TryPopulateAutomaticMaterials scans the project's layered
 * materials and fills an AutoMaterialContext with one material per role. It matches whole-word
 * tokens in the upper-cased material name, then may replace each role with a floor style id saved
 * in configuration. ResolveMaterialParameters refreshes the shared context on every call and
 * copies the id for the role named by ControlType into the parameters. ApplyMaterialSecondPass
 * runs ApplyMaterialToObjects inside a project operation and clears the per-id overrides
 * afterwards. Project API errors are mostly swallowed and yield empty, zero or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Materials
{
    public class MaterialResolver
    {
        private readonly Application _app;

        /// <summary>
        /// Shared state: every call to ResolveMaterialParameters resets and refills it. Callers
        /// reading it afterwards see the result of the latest scan.
        /// </summary>
        public AutoMaterialContext AutoMaterialContext { get; } = new AutoMaterialContext();

        /// <summary>
        /// Holds the last floor-style message logged per slot, so the same message is not logged
        /// again on each scan.
        /// </summary>
        private readonly Dictionary<string, string> _lastFloorStyleLog = new Dictionary<string, string>(StringComparer.Ordinal);

        public MaterialResolver(Application app)
        {
            _app = app;
        }

        public void ResetAutoContext()
        {
            AutoMaterialContext.Reset();
        }

        public Dictionary<int, string> GetLayeredMaterials()
        {
            return GetLayeredMaterials(LayeredMaterialGroup.LayeredMaterialGroup_Floor);
        }

        /// <summary>
        /// Maps material id to name for every layered material whose group equals the requested
        /// one. Returns an empty map when there is no project. An exception partway through returns
        /// the entries collected before it.
        /// </summary>
        public Dictionary<int, string> GetLayeredMaterials(LayeredMaterialGroup group)
        {
            var result = new Dictionary<int, string>();
            try
            {
                if (_app?.Project == null) return result;

                var mgr = _app.Project.LayeredMaterialManager;
                var layeredMaterials = _app.Project.LayeredMaterials;

                for (int i = 0; i < layeredMaterials.Count; i++)
                {
                    var entity = layeredMaterials.GetByIndex(i);
                    var lm = mgr.GetLayeredMaterial(entity.Id);
                    if (lm != null && lm.GetIdGroupPair().Group == group)
                    {
                        result[lm.Id] = lm.Name;
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// A null p resets the context and returns true. Otherwise the context is rebuilt,
        /// including saved floor styles, and the role is chosen by ControlType, ignoring case. The
        /// roles are "navigation_room", "sensors" (uses the MS material only), "zones" and
        /// "navigation_floor". Any other value, including null, uses the light material. When the
        /// needed id is missing, it returns false with a user-facing message and leaves MaterialId
        /// unchanged.
        /// </summary>
        public bool ResolveMaterialParameters(ref FloorGridParameters p, out string errorMessage)
        {
            errorMessage = null;
            if (p == null)
            {
                AutoMaterialContext.Reset();
                return true;
            }

            TryPopulateAutomaticMaterials(AutoMaterialContext, applySavedFloorStyles: true);

            if (string.Equals(p.ControlType, "navigation_room", StringComparison.OrdinalIgnoreCase))
            {
                // This branch does not test Enabled. A positive InterierMaterialId already makes
                // Enabled true after a scan.
                if (AutoMaterialContext.InterierMaterialId > 0)
                {
                    p.MaterialId = AutoMaterialContext.InterierMaterialId;
                }
                else
                {
                    errorMessage = "Загрузите многослойный материал с названиями содержащими 'Навигация' и 'Интерьер' для автоматического выбора навигации помещения";
                    return false;
                }
            }
            else if (string.Equals(p.ControlType, "sensors", StringComparison.OrdinalIgnoreCase))
            {
                if (AutoMaterialContext.Enabled && AutoMaterialContext.SensorMsMaterialId > 0)
                {
                    p.MaterialId = AutoMaterialContext.SensorMsMaterialId;
                }
                else
                {
                    errorMessage = "Загрузите материалы с названиями содержащими 'MS', 'LS' и 'L' для автоматического выбора материалов датчиков";
                    return false;
                }
            }
            else if (string.Equals(p.ControlType, "zones", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the other roles, zones keep an already positive p.MaterialId when no LA
                // material was found. An error is raised only if MaterialId is still zero or
                // negative.
                if (AutoMaterialContext.Enabled && AutoMaterialContext.LightingAreaMaterialId > 0)
                {
                    p.MaterialId = AutoMaterialContext.LightingAreaMaterialId;
                }
                if (p.MaterialId <= 0)
                {
                    errorMessage = "Загрузите многослойный материал зоны с названием, содержащим 'LA' (например: AW-C 04 Зона (S) - LA 105 CTRL)";
                    return false;
                }
            }
            else if (string.Equals(p.ControlType, "navigation_floor", StringComparison.OrdinalIgnoreCase))
            {
                if (AutoMaterialContext.Enabled && AutoMaterialContext.FloorNavigationMaterialId > 0)
                {
                    p.MaterialId = AutoMaterialContext.FloorNavigationMaterialId;
                }
                else
                {
                    errorMessage = "Загрузите материалы с названиями содержащими 'Этаж' и 'Навигация' для автоматического выбора материалов навигации этажа";
                    return false;
                }
            }
            else
            {
                if (AutoMaterialContext.Enabled && AutoMaterialContext.LightMaterialId > 0)
                {
                    p.MaterialId = AutoMaterialContext.LightMaterialId;
                }
                else
                {
                    errorMessage = "Загрузите материалы с названиями содержащими 'L' для автоматического выбора материалов светильников";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the thickness of the material's base layer. Returns 0 for a non-positive id, an
        /// unknown material, no layers, a base index out of range, or an exception.
        /// </summary>
        public double TryGetMaterialThickness(int materialId)
        {
            if (materialId <= 0) return 0.0;
            try
            {
                var mgr = _app?.Project?.LayeredMaterialManager;
                var lm = mgr?.GetLayeredMaterial(materialId);
                if (lm != null && lm.Layers != null && lm.Layers.Count > 0)
                {
                    int baseIdx = lm.BaseLayerIndex;
                    if (baseIdx >= 0 && baseIdx < lm.Layers.Count)
                    {
                        var layer = lm.Layers.Get(baseIdx);
                        if (layer != null)
                            return layer.Thickness;
                    }
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Opens no project operation itself; ApplyMaterialSecondPass wraps it in one. For each id,
        /// the target material is the positive override for that id, or else the default. Objects
        /// that are missing, have no positive target, or lack the style layered-material parameter
        /// are skipped. A failed write is logged and the loop goes on. Example: default 12 with
        /// overrides {5: 30, 6: 0} writes 30 to object 5 and 12 to object 6.
        /// </summary>
        public void ApplyMaterialToObjects(
            IModel model,
            List<int> ids,
            int defaultMaterialId,
            IDictionary<int, int> overrides,
            IModelObjectCollection objs = null)
        {
            if (ids == null || ids.Count == 0 || model == null) return;

            bool hasDefault = defaultMaterialId > 0;
            bool hasOverrides = overrides != null && overrides.Count > 0;
            if (!hasDefault && !hasOverrides) return;

            var proj = _app?.Project;
            if (proj == null) return;

            // A passed-in collection avoids fetching the model's objects again.
            var objects = objs ?? model.GetObjects();

            for (int idx = 0; idx < ids.Count; idx++)
            {
                int id = ids[idx];
                var obj = objects.GetById(id);
                if (obj == null) continue;

                int targetMaterial = defaultMaterialId;
                int overrideVal;
                if (overrides != null && overrides.TryGetValue(id, out overrideVal) && overrideVal > 0)
                    targetMaterial = overrideVal;

                if (targetMaterial <= 0) continue;

                var paramContainer = obj.GetParameters();
                if (paramContainer.Contains(MaterialParameterIds.StyleLayeredMaterial))
                {
                    var param = paramContainer.Get(MaterialParameterIds.StyleLayeredMaterial);
                    try
                    {
                        param.SetIntValue(targetMaterial);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, $"Failed to set material {targetMaterial} for object {id}");
                    }
                }
            }
        }

        /// <summary>
        /// With no overrides and a positive default, only the first id is checked. If that object
        /// already has the default material, the method returns with no operation and assumes the
        /// rest match. Otherwise it starts an operation, applies the materials and commits, or
        /// rolls back and rethrows. The outer catch swallows that rethrow, so callers see no
        /// exception. Because every return sits inside the try, the finally clears overrides on
        /// every path.
        /// </summary>
        public void ApplyMaterialSecondPass(
            IModel model,
            List<int> ids,
            int defaultMaterialId,
            IDictionary<int, int> overrides)
        {
            try
            {
                if (ids == null || ids.Count == 0 || model == null) { return; }
                var proj = _app?.Project;
                if (proj == null) { return; }

                if (overrides == null || overrides.Count == 0)
                {
                    if (defaultMaterialId > 0 && ids.Count > 0)
                    {
                        try
                        {
                            var obj = model.GetObjects()?.GetById(ids[0]);
                            if (obj != null)
                            {
                                var props = obj.GetParameters();
                                if (props != null && props.Contains(MaterialParameterIds.StyleLayeredMaterial))
                                {
                                    if (props.Get(MaterialParameterIds.StyleLayeredMaterial).GetIntValue() == defaultMaterialId)
                                    {
                                        if (overrides != null) { overrides.Clear(); }
                                        return;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                var op = proj.CreateOperation();
                op.Start();
                try
                {
                    ApplyMaterialToObjects(model, ids, defaultMaterialId, overrides);
                    op.Apply();
                }
                catch
                {
                    try { op.Rollback(); }
                    catch (Exception ex) { _logger.Warn(ex, "Rollback failed"); }
                    throw;
                }
            }
            catch { }
            finally
            {
                if (overrides != null) { overrides.Clear(); }
            }
        }

        /// <summary>
        /// Resets ctx first, then takes the first material in collection order for each role still
        /// unset; one material can fill several roles. Example: "AW-C 04 Зона (S) - LA 105 CTRL"
        /// matches only "LA". The "L" in "LA" is followed by a letter and the one in "CTRL" follows
        /// a letter, so neither counts. Returns true when any role was found, and false when none
        /// was found, when the project is unavailable, or on an exception. After an exception, ctx
        /// keeps whatever was filled before it.
        /// </summary>
        private bool TryPopulateAutomaticMaterials(AutoMaterialContext ctx, bool applySavedFloorStyles)
        {
            ctx.Reset();
            try
            {
                var proj = _app?.Project;
                var mgr = proj?.LayeredMaterialManager;
                var layeredMaterials = proj?.LayeredMaterials;
                if (proj == null || mgr == null || layeredMaterials == null) return false;

                string lastInterierMaterialName = null;
                for (int i = 0; i < layeredMaterials.Count; i++)
                {
                    var entity = layeredMaterials.GetByIndex(i);
                    if (entity == null) continue;
                    var lm = mgr.GetLayeredMaterial(entity.Id);
                    if (lm == null) continue;

                    string lmName = lm.Name ?? string.Empty;
                    string nameUpper = lmName.ToUpperInvariant();

                    double thickness = 0.0;
                    try
                    {
                        if (lm.Layers != null && lm.Layers.Count > 0)
                        {
                            int baseIdx = lm.BaseLayerIndex;
                            if (baseIdx >= 0 && baseIdx < lm.Layers.Count)
                            {
                                var layer = lm.Layers.Get(baseIdx);
                                if (layer != null)
                                    thickness = layer.Thickness;
                            }
                        }
                    }
                    catch { thickness = 0.0; }

                    if (ctx.SensorLsMaterialId <= 0 && ContainsToken(nameUpper, "LS"))
                    {
                        ctx.SensorLsMaterialId = lm.Id;
                        ctx.SensorLsThickness = thickness;
                    }
                    if (ctx.SensorMsMaterialId <= 0 && ContainsToken(nameUpper, "MS"))
                    {
                        ctx.SensorMsMaterialId = lm.Id;
                        ctx.SensorMsThickness = thickness;
                    }
                    if (ctx.LightMaterialId <= 0 && ContainsToken(nameUpper, "L"))
                    {
                        ctx.LightMaterialId = lm.Id;
                        ctx.LightThickness = thickness;
                    }
                    if (ctx.LightingAreaMaterialId <= 0 && ContainsToken(nameUpper, "LA"))
                    {
                        ctx.LightingAreaMaterialId = lm.Id;
                        ctx.LightingAreaThickness = thickness;
                    }
                    if (ctx.InterierMaterialId <= 0 &&
                        ContainsToken(nameUpper, "НАВИГАЦИЯ") &&
                        ContainsToken(nameUpper, "ИНТЕРЬЕР"))
                    {
                        ctx.InterierMaterialId = lm.Id;
                        ctx.InterierThickness = thickness;
                        lastInterierMaterialName = lmName;
                    }
                    if (ctx.FloorNavigationMaterialId <= 0 &&
                        ContainsToken(nameUpper, "ЭТАЖ") &&
                        ContainsToken(nameUpper, "НАВИГАЦИЯ"))
                    {
                        ctx.FloorNavigationMaterialId = lm.Id;
                        ctx.FloorNavigationThickness = thickness;
                    }
                }

                // Saved styles are applied before Enabled is computed, so a replaced id still
                // counts.
                if (applySavedFloorStyles)
                    ApplySavedFloorStyles(ctx);

                // Enabled is true when any role has a material. The branches below also set the
                // vertical offsets for the light, sensor and lighting-area cases. Navigation-only
                // results leave the offsets as Reset left them.
                ctx.Enabled = ctx.LightMaterialId > 0 || ctx.SensorLsMaterialId > 0 || ctx.SensorMsMaterialId > 0 ||
                              ctx.LightingAreaMaterialId > 0 || ctx.InterierMaterialId > 0 || ctx.FloorNavigationMaterialId > 0;

                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug(
                        "Automatic materials: layeredCount={0} interierId={1} interierName='{2}' " +
                        "lightId={3} sensorMsId={4} sensorLsId={5} lightingAreaId={6} " +
                        "floorNavigationId={7} enabled={8}",
                        layeredMaterials.Count, ctx.InterierMaterialId, lastInterierMaterialName ?? string.Empty,
                        ctx.LightMaterialId, ctx.SensorMsMaterialId, ctx.SensorLsMaterialId,
                        ctx.LightingAreaMaterialId, ctx.FloorNavigationMaterialId, ctx.Enabled);
                }

                if (ctx.LightMaterialId > 0)
                {
                    ctx.Enabled = true;
                    ctx.LightVerticalOffset = 45.0;
                    ctx.SensorVerticalOffset = 35.0;
                    return true;
                }

                if (ctx.SensorLsMaterialId > 0 || ctx.SensorMsMaterialId > 0)
                {
                    ctx.Enabled = true;
                    ctx.LightVerticalOffset = 45.0;
                    ctx.SensorVerticalOffset = 35.0;
                    return true;
                }

                if (ctx.LightingAreaMaterialId > 0)
                {
                    ctx.Enabled = true;
                    ctx.LightVerticalOffset = 45.0;
                    ctx.SensorVerticalOffset = 35.0;
                    return true;
                }

                if (ctx.FloorNavigationMaterialId > 0)
                {
                    ctx.Enabled = true;
                    return true;
                }

                if (ctx.InterierMaterialId > 0)
                {
                    ctx.Enabled = true;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs the scan on a fresh context without saved floor styles. This shows the defaults
        /// found by name and leaves AutoMaterialContext untouched.
        /// </summary>
        public AutoMaterialContext ScanDefaultFloorStyles()
        {
            var ctx = new AutoMaterialContext();
            TryPopulateAutomaticMaterials(ctx, applySavedFloorStyles: false);
            return ctx;
        }

        /// <summary>
        /// True only when the material exists and belongs to the floor layered-material group.
        /// Non-positive ids and exceptions give false.
        /// </summary>
        public bool IsFloorLayeredMaterial(int materialId)
        {
            if (materialId <= 0) { return false; }
            try
            {
                var lm = _app?.Project?.LayeredMaterialManager?.GetLayeredMaterial(materialId);
                return lm != null && lm.GetIdGroupPair().Group == LayeredMaterialGroup.LayeredMaterialGroup_Floor;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the JSON element at the path from the shared configuration and trims whitespace,
        /// then quotes, so both 42 and "42" parse as 42. Empty, non-numeric or non-positive values,
        /// and any exception, give 0.
        /// </summary>
        public static int ReadSavedFloorStyleId(string configPath)
        {
            try
            {
                var json = Velveren.Common.Configuration<Config>.Instance?.GetElementJson(configPath);
                if (string.IsNullOrWhiteSpace(json)) { return 0; }
                json = json.Trim().Trim('"');
                int id;
                return int.TryParse(json,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out id) && id > 0 ? id : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Each of the six roles is replaced only when PickSavedFloorStyle returns a positive id.
        /// The thickness is then re-read from that material's base layer so it matches the new id.
        /// </summary>
        private void ApplySavedFloorStyles(AutoMaterialContext ctx)
        {
            int saved;
            if ((saved = PickSavedFloorStyle("lights",
                    "Parameters.Controls.LightingFixtures.FloorStyleId",
                    ctx.LightMaterialId)) > 0)
            {
                ctx.LightMaterialId = saved;
                ctx.LightThickness = TryGetMaterialThickness(saved);
            }
            if ((saved = PickSavedFloorStyle("sensorsMs",
                    "Parameters.Controls.Sensors.FloorStyleIdMs",
                    ctx.SensorMsMaterialId)) > 0)
            {
                ctx.SensorMsMaterialId = saved;
                ctx.SensorMsThickness = TryGetMaterialThickness(saved);
            }
            if ((saved = PickSavedFloorStyle("sensorsLs",
                    "Parameters.Controls.Sensors.FloorStyleIdLs",
                    ctx.SensorLsMaterialId)) > 0)
            {
                ctx.SensorLsMaterialId = saved;
                ctx.SensorLsThickness = TryGetMaterialThickness(saved);
            }
            if ((saved = PickSavedFloorStyle("zones",
                    "Parameters.Controls.LightingZones.FloorStyleId",
                    ctx.LightingAreaMaterialId)) > 0)
            {
                ctx.LightingAreaMaterialId = saved;
                ctx.LightingAreaThickness = TryGetMaterialThickness(saved);
            }
            if ((saved = PickSavedFloorStyle("navRoom",
                    "Parameters.Navigations.Room.FloorStyleId",
                    ctx.InterierMaterialId)) > 0)
            {
                ctx.InterierMaterialId = saved;
                ctx.InterierThickness = TryGetMaterialThickness(saved);
            }
            if ((saved = PickSavedFloorStyle("navFloor",
                    "Parameters.Navigations.Floor.FloorStyleId",
                    ctx.FloorNavigationMaterialId)) > 0)
            {
                ctx.FloorNavigationMaterialId = saved;
                ctx.FloorNavigationThickness = TryGetMaterialThickness(saved);
            }
        }

        /// <summary>
        /// Returns the saved id only when it is positive, is a floor-group layered material in the
        /// project, and differs from the scanned default; otherwise it returns 0 and the caller
        /// keeps the default. The message is logged only when it differs from the last one for this
        /// slot. When nothing is saved, the slot's entry is removed, so a later saved id is logged
        /// again. Example: saved 17 with default 17 logs "выбран" and returns 0.
        /// </summary>
        private int PickSavedFloorStyle(string slot, string configPath, int defaultId)
        {
            int saved = ReadSavedFloorStyleId(configPath);
            if (saved <= 0)
            {
                _lastFloorStyleLog.Remove(slot);
                return 0;
            }
            bool isFloor = IsFloorLayeredMaterial(saved);
            string msg = isFloor
                ? $"[floor-style] {slot}: выбран стиль id={saved} (наш по умолчанию id={defaultId})"
                : $"[floor-style] {slot}: сохранённый стиль id={saved} не найден в проекте — используется наш по умолчанию id={defaultId}";
            string previous;
            if (!_lastFloorStyleLog.TryGetValue(slot, out previous) ||
                !string.Equals(previous, msg, StringComparison.Ordinal))
            {
                _lastFloorStyleLog[slot] = msg;
                _logger.Info(msg);
            }
            if (!isFloor || saved == defaultId) { return 0; }
            return saved;
        }
        /// <summary>
        /// Whole-word match: each hit must be bounded on both sides by the string's edge or a
        /// character that is neither a letter nor a digit. Unicode letters count, so Cyrillic
        /// neighbours also block a match. On a rejected hit the search resumes one character later.
        /// Example: "LS" matches in "MS-LS" but not in "FALSE".
        /// </summary>
        private static bool ContainsToken(string sourceUpper, string tokenUpper)
        {
            if (string.IsNullOrEmpty(sourceUpper) || string.IsNullOrEmpty(tokenUpper)) return false;
            int idx = 0;
            while ((idx = sourceUpper.IndexOf(tokenUpper, idx, StringComparison.Ordinal)) >= 0)
            {
                bool leftBoundary = idx == 0 || !char.IsLetterOrDigit(sourceUpper[idx - 1]);
                int right = idx + tokenUpper.Length;
                bool rightBoundary = right >= sourceUpper.Length || !char.IsLetterOrDigit(sourceUpper[right]);
                if (leftBoundary && rightBoundary) return true;
                idx++;
            }
            return false;
        }
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// GUID keys for the Renga parameters used above. StyleLayeredMaterial is the parameter that
    /// ApplyMaterialToObjects writes and ApplyMaterialSecondPass reads.
    /// </summary>
    public static class MaterialParameterIds
    {
        public static readonly Guid StyleLayeredMaterial = new Guid("2cbc4964-61a0-4553-8103-36e2dd2ab31c");
        public static readonly Guid Thickness = new Guid("f2712442-b9df-44fe-ac7b-c3524342c804");
    }
}
