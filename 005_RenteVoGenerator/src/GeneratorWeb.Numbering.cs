/*
 * Transfers CAB/LIN/DEV numbering from drawing text to model objects and to newly created
 * luminaires. Text items are matched to line clusters by level and by the nearest center inside a
 * widened bounding box. Numbering per text id is read from the text's properties or parsed from
 * its rich text, and texts that lack these properties get the parsed values written back inside
 * one undoable operation. Created luminaires later receive numbering by source index, and a
 * warning toast reports fixtures that have no numbering properties. Small helpers publish a
 * copy-text request, choose sensor tessellation, map extra grid lines, dispose the form and set up
 * its designer layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using NLog;
using Velveren.Common;
using Velveren.Interface;
using RenteVo.Generator.Services;
using RenteVo.Generator.Models;
using Renga;
using System.Runtime.InteropServices;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Features;
using Velveren.Transfer;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Publishes one copy-text request for the given ids to the object manager topic over the
        /// message broker. An empty or null list is logged and skipped, and a missing broker skips
        /// silently. Any exception is logged at debug level and swallowed, so the caller never
        /// learns whether the request went out.
        /// </summary>
        private void EnsureObjectManagerCopyTextOperation(List<int> selectedIds)
        {
            try
            {
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    _logger.Debug("EnsureObjectManagerCopyTextOperation skipped: no ModelText ids to copy");
                    return;
                }
                var broker = _services?.Broker;
                if (broker == null) return;

                // One GUID serves as the operation id and, in hyphen-free "N" form, as the object
                // id suffix, so each request gets a distinct objectId such as
                // "generator-copytext-" followed by 32 hex digits.
                var opId = Guid.NewGuid();
                var objectId = $"generator-copytext-{opId:N}";
                var payload = JsonConvert.SerializeObject(new
                {
                    action = "copytext",
                    objectId = objectId,
                    operationId = opId,
                    ids = selectedIds ?? new List<int>()
                });
                broker.Publish(new Velveren.Interface.Message("renga/request/objectmanager", payload));
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "EnsureObjectManagerCopyTextOperation failed");
            }
        }

        /// <summary>
        /// Returns cluster index mapped to the closest qualifying text, pairing clusters and
        /// centers by index only up to the shorter list. A text must be on an equivalent level and
        /// overlap the cluster's widened box, and the nearest text center wins. Clusters with no
        /// candidate are absent from the result, and the same text may be matched to several
        /// clusters.
        /// </summary>
        private Dictionary<int, TextWithGeometryExtractor.TextItem> MatchTextToClusters(
            List<List<Line3DGeometryExtractor.LineSegment3D>> clusters,
            List<(double centerX, double centerY)> centers,
            List<TextWithGeometryExtractor.TextItem> textItems,
            int selectedLevelId,
            IReadOnlyDictionary<int, double> levelElevations)
        {
            Dictionary<int, TextWithGeometryExtractor.TextItem> result = new Dictionary<int, TextWithGeometryExtractor.TextItem>();
            if (clusters == null || centers == null || textItems == null || textItems.Count == 0)
                return result;
            for (int i = 0; i < clusters.Count && i < centers.Count; i++)
            {
                (double centerX, double centerY) = centers[i];
                List<Line3DGeometryExtractor.LineSegment3D> cluster = clusters[i];
                int clusterLevelId = GetClusterLevelId(cluster);
                // The cluster's majority level is used when it has one, otherwise the caller's
                // selected level; 0 from both disables level filtering in IsTextOnEquivalentLevel.
                int targetLevelId = clusterLevelId > 0 ? clusterLevelId : selectedLevelId;
                // Min and Max need at least one segment, so every cluster must be non-empty here.
                double minX = cluster.Min((Line3DGeometryExtractor.LineSegment3D s) => Math.Min(s.StartX, s.EndX));
                double maxX = cluster.Max((Line3DGeometryExtractor.LineSegment3D s) => Math.Max(s.StartX, s.EndX));
                double minY = cluster.Min((Line3DGeometryExtractor.LineSegment3D s) => Math.Min(s.StartY, s.EndY));
                double maxY = cluster.Max((Line3DGeometryExtractor.LineSegment3D s) => Math.Max(s.StartY, s.EndY));
                // The box grows by 50 on each side: a cluster spanning X 1000..2000 accepts texts
                // whose bounds reach into 950..2050.
                double fuzzyMargin = 50.0;
                minX -= fuzzyMargin;
                maxX += fuzzyMargin;
                minY -= fuzzyMargin;
                maxY += fuzzyMargin;
                TextWithGeometryExtractor.TextItem matchedText = null;
                double minDist = double.MaxValue;
                foreach (TextWithGeometryExtractor.TextItem textItem in textItems)
                {
                    if (!IsTextOnEquivalentLevel(textItem, targetLevelId, levelElevations))
                        continue;
                    // This is an overlap test, not containment, so a text that only partly enters
                    // the widened box still qualifies.
                    if (textItem.MaxX < minX || textItem.MinX > maxX || textItem.MaxY < minY || textItem.MinY > maxY)
                        continue;
                    double textCenterX = (textItem.MinX + textItem.MaxX) / 2.0;
                    double textCenterY = (textItem.MinY + textItem.MaxY) / 2.0;
                    // Distance runs from the cluster center to the center of the text's bounding
                    // box; center (0,0) and text center (30,40) give 50.
                    double dist = Math.Sqrt((centerX - textCenterX) * (centerX - textCenterX) + (centerY - textCenterY) * (centerY - textCenterY));
                    // Strict comparison keeps the earlier text in list order when two candidates
                    // are equally close.
                    if (dist < minDist)
                    {
                        minDist = dist;
                        matchedText = textItem;
                    }
                }
                if (matchedText != null)
                {
                    result[i] = matchedText;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps each level object with a positive id to its elevation; a null collection yields an
        /// empty map, which AreLevelsEquivalent then receives.
        /// </summary>
        private static Dictionary<int, double> BuildLevelElevationMap(IModelObjectCollection objects)
        {
            Dictionary<int, double> map = new Dictionary<int, double>();
            if (objects == null)
                return map;
            for (int i = 0; i < objects.Count; i++)
            {
                IModelObject obj = objects.GetByIndex(i);
                if (obj is ILevel level && obj.Id > 0)
                {
                    map[obj.Id] = level.Elevation;
                }
            }
            return map;
        }

        /// <summary>
        /// Returns the most frequent positive LevelId among the segments; levels 5, 5, 7 give 5.
        /// OrderByDescending is stable, so on a tie the level seen first wins, and when no segment
        /// has a positive level FirstOrDefault gives 0.
        /// </summary>
        private static int GetClusterLevelId(List<Line3DGeometryExtractor.LineSegment3D> cluster)
        {
            if (cluster == null || cluster.Count == 0)
                return 0;
            return cluster
                .Where(s => s.LevelId > 0)
                .GroupBy(s => s.LevelId)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
        }

        private static bool IsTextOnEquivalentLevel(
            TextWithGeometryExtractor.TextItem textItem,
            int targetLevelId,
            IReadOnlyDictionary<int, double> levelElevations)
        {
            // A missing level on either side counts as a match, so unleveled texts or clusters are
            // never filtered out.
            if (targetLevelId <= 0 || textItem.LevelId <= 0)
                return true;
            // Levels are compared through their elevations with a tolerance of 0.001 rather than
            // by id alone.
            return TextNumberingTransferService.AreLevelsEquivalent(textItem.LevelId, targetLevelId, levelElevations, 0.001);
        }

        /// <summary>
        /// Builds numbering per distinct text id, keeping the first item of each id, and skips
        /// objects that are not text or have no properties. All three positive values found through
        /// the synonym lists take priority; otherwise the numbering parsed from the rich text is
        /// used. Per-text exceptions are logged and that text is skipped.
        /// </summary>
        private Dictionary<int, TextNumberingTransferService.NumberingData> BuildNumberingByTextId(
            List<TextWithGeometryExtractor.TextItem> textItems,
            IModelObjectCollection objects)
        {
            Dictionary<int, TextNumberingTransferService.NumberingData> result = new Dictionary<int, TextNumberingTransferService.NumberingData>();
            if (textItems == null || textItems.Count == 0 || objects == null)
                return result;

            System.Collections.Generic.List<(int textId, TextNumberingTransferService.NumberingData data)> updates =
                new System.Collections.Generic.List<(int textId, TextNumberingTransferService.NumberingData data)>();

            var distinctText = textItems
                .GroupBy(t => t.Id)
                .Select(g => g.First());

            foreach (var textItem in distinctText)
            {
                try
                {
                    var modelObj = objects.GetById(textItem.Id);
                    var textObj = modelObj as ITextObject;
                    if (textObj == null)
                        continue;

                    var props = modelObj.GetProperties();
                    if (props == null)
                        continue;

                    // The missing flag is evaluated on the properties as read now, before any
                    // write-back below.
                    bool missingFlag = TextNumberingTransferService.HasAnyMissingCabLinDev(
                        props,
                        _services?.CabSynonyms,
                        _services?.LinSynonyms,
                        _services?.DevSynonyms);
                    string rawFromText = TextNumberingTransferService.ExtractTextFromRichText(textObj.GetRichTextDocument());
                    var fromText = TextNumberingTransferService.ParseNumberingFromText(rawFromText);

                    // Собираем missing-flag тексты с распарсенным FromText — позже апдейтим Property-Container.
                    if (missingFlag && fromText != null)
                        updates.Add((textItem.Id, fromText));
                    // All three values must be found; a partial set falls through to the parsed
                    // text, which then supplies all three.
                    bool directCabOk = TextNumberingTransferService.TryGetPositiveIntBySynonyms(props, _services?.CabSynonyms, out int directCab);
                    bool directLinOk = TextNumberingTransferService.TryGetPositiveIntBySynonyms(props, _services?.LinSynonyms, out int directLin);
                    bool directDevOk = TextNumberingTransferService.TryGetPositiveIntBySynonyms(props, _services?.DevSynonyms, out int directDev);

                    if (directCabOk && directLinOk && directDevOk)
                    {
                        // The first field is always left empty here; only the three numbers are
                        // carried.
                        result[textItem.Id] = new TextNumberingTransferService.NumberingData(
                            string.Empty, directCab, directLin, directDev);
                    }
                    else if (fromText != null)
                    {
                        result[textItem.Id] = new TextNumberingTransferService.NumberingData(
                            string.Empty, fromText.Cab, fromText.Lin, fromText.Dev);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, $"BuildNumberingByTextId failed for text {textItem.Id}");
                }
            }

            // Апдейтим Property-Container у текстов с missing flag.
            ApplyNumberingToTextObjects(updates, objects);

            // The result holds values as read before the write-back, so flagged texts contribute
            // their parsed numbering.
            return result;
        }

        /// <summary>
        /// Writes parsed numbering into the properties of the listed texts. Nothing happens without
        /// updates, objects or a project model. When no operation can be created, the properties
        /// are still written but without Start and Apply.
        /// </summary>
        private void ApplyNumberingToTextObjects(
            System.Collections.Generic.List<(int textId, TextNumberingTransferService.NumberingData data)> updates,
            IModelObjectCollection objects)
        {
            // Применяем распарсенные numbering-данные в Property-Container у текстов с missing flag.
            if (updates == null || updates.Count == 0 || objects == null)
                return;

            var model = _rengaApp?.Project?.Model;
            if (model == null)
                return;

            // Dedup by textId — keep last (latest FromText parse wins).
            var dedupByText = updates
                .GroupBy(x => x.textId)
                .Select(g => g.Last())
                .ToList();

            var operation = _rengaApp?.Project?.CreateOperationWithUndo(model.Id);
            // The flag makes Apply and Rollback run only on an operation that was actually
            // started.
            bool operationStarted = false;
            try
            {
                if (operation != null)
                {
                    operation.Start();
                    operationStarted = true;
                }

                foreach (var update in dedupByText)
                {
                    var modelObj = objects.GetById(update.textId);
                    var props = modelObj?.GetProperties();
                    if (props == null)
                        continue;

                    // The text path also passes the contype synonyms, unlike the luminaire path,
                    // which passes null for them.
                    TextNumberingTransferService.ApplyNumberingToProperties(
                        props,
                        update.data,
                        _services?.ContypeSynonyms,
                        _services?.CabSynonyms,
                        _services?.LinSynonyms,
                        _services?.DevSynonyms);
                }

                if (operationStarted)
                    operation.Apply();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ApplyNumberingToTextObjects failed");
                // On failure, the started operation is rolled back so no partial write survives;
                // rollback errors are ignored and the method returns quietly.
                if (operationStarted)
                {
                    try { operation.Rollback(); }
                    catch { }
                }
                return;
            }
        }

        /// <summary>
        /// Works in two passes. First it collects property containers of created fixtures that have
        /// a non-null numbering under their SourceIndex, counting fixtures that lack any of CAB,
        /// LIN or DEV and skipping them. Then, only when updates exist, it opens one undoable
        /// operation and applies all of them. A warning toast follows if any fixture was skipped.
        /// </summary>
        private void ApplyNumberingToCreatedLuminaires(
            List<EngineeringHostedPlacementFactory.CreatedHostedPlacement> created,
            Dictionary<int, TextNumberingTransferService.NumberingData> numberingBySourceIndex,
            IModelObjectCollection objects,
            IModel model)
        {
            if (created == null || created.Count == 0 || numberingBySourceIndex == null || numberingBySourceIndex.Count == 0 || objects == null || model == null)
                return;

            // Обновляет только свойства (CAB/LIN/DEV).
            IOperation operation = null;
            bool operationStarted = false;
            try
            {
                var missingNumbering = new System.Collections.Generic.List<string>();
                int missingNumberingCount = 0;
                var updates = new System.Collections.Generic.List<(IPropertyContainer properties, TextNumberingTransferService.NumberingData numbering)>();
                foreach (var item in created)
                {
                    if (!numberingBySourceIndex.TryGetValue(item.SourceIndex, out var assigned))
                        continue;
                    if (assigned == null)
                        continue;

                    var fixtureObj = objects.GetById(item.FixtureId);
                    if (fixtureObj == null)
                    {
                        // A fixture not found in the passed collection is looked up again in the
                        // current model's objects.
                        var fallback = _rengaApp?.Project?.Model?.GetObjects();
                        fixtureObj = fallback?.GetById(item.FixtureId);
                    }
                    var props = fixtureObj?.GetProperties();
                    // Null properties report all three groups as missing, so such a fixture is
                    // counted and skipped here.
                    var missing = GetMissingNumberingPropertyGroups(props, _services?.CabSynonyms, _services?.LinSynonyms, _services?.DevSynonyms);
                    if (missing.Count > 0)
                    {
                        missingNumberingCount++;
                        // Entries look like "#123: CAB, DEV"; the toast reports only their count.
                        missingNumbering.Add($"#{item.FixtureId}: {string.Join(", ", missing)}");
                        continue;
                    }

                    if (props == null)
                        continue;
                    updates.Add((props, assigned));
                }

                if (updates.Count > 0)
                {
                    operation = _rengaApp?.Project?.CreateOperationWithUndo(model.Id);
                    if (operation != null)
                    {
                        operation.Start();
                        operationStarted = true;
                    }

                    foreach (var update in updates)
                    {
                        // Null contype synonyms are passed, so only the three numbering groups are
                        // written.
                        TextNumberingTransferService.ApplyNumberingToProperties(
                            update.properties,
                            update.numbering,
                            null,
                            _services?.CabSynonyms,
                            _services?.LinSynonyms,
                            _services?.DevSynonyms);
                    }

                    if (operationStarted)
                        operation.Apply();
                }

                if (missingNumbering.Count > 0)
                {
                    _logger.Warn($"ApplyNumberingToCreatedLuminaires: missing CAB/LIN/DEV for {missingNumberingCount} fixtures");
                    SendMessageToast(
                        "Генератор контролов",
                        "warning",
                        new System.Collections.Generic.List<string>
                        {
                            "Перенос нумерации выполняется только в свойства.",
                            $"Для {missingNumbering.Count} светильников не найдены свойства CAB/LIN/DEV."
                        },
                        true,
                        15000);
                }
            }
            catch (Exception ex)
            {
                // Failure is logged as a warning and a started operation is rolled back; rollback
                // errors are logged too, not rethrown.
                _logger.Warn(ex, "ApplyNumberingToCreatedLuminaires failed");
                if (operationStarted)
                {
                    try { operation?.Rollback(); } catch (Exception rollbackEx) { _logger.Warn(rollbackEx, "Rollback failed"); }
                }
            }
        }

        /// <summary>
        /// Returns the names of the absent groups in the fixed order CAB, LIN, DEV; an empty list
        /// means all three exist.
        /// </summary>
        private static System.Collections.Generic.List<string> GetMissingNumberingPropertyGroups(
            IPropertyContainer properties,
            System.Collections.Generic.IEnumerable<string> cabSynonyms,
            System.Collections.Generic.IEnumerable<string> linSynonyms,
            System.Collections.Generic.IEnumerable<string> devSynonyms)
        {
            var missing = new System.Collections.Generic.List<string>();
            if (!HasPropertyBySynonyms(properties, cabSynonyms))
                missing.Add("CAB");
            if (!HasPropertyBySynonyms(properties, linSynonyms))
                missing.Add("LIN");
            if (!HasPropertyBySynonyms(properties, devSynonyms))
                missing.Add("DEV");
            return missing;
        }

        /// <summary>
        /// True when any property name matches a non-blank synonym ignoring case; synonyms {"cab"}
        /// match a property named "CAB". Null properties, null or all-blank synonyms, or a null id
        /// list give false.
        /// </summary>
        private static bool HasPropertyBySynonyms(
            IPropertyContainer properties,
            System.Collections.Generic.IEnumerable<string> synonyms)
        {
            if (properties == null || synonyms == null)
                return false;

            var synonymSet = new System.Collections.Generic.HashSet<string>(
                synonyms.Where(s => !string.IsNullOrWhiteSpace(s)),
                System.StringComparer.OrdinalIgnoreCase);
            if (synonymSet.Count == 0)
                return false;

            var ids = properties.GetIds();
            if (ids == null)
                return false;

            for (int i = 0; i < ids.Count; i++)
            {
                var prop = properties.Get(ids.Get(i));
                if (prop == null)
                    continue;
                if (string.IsNullOrWhiteSpace(prop.Name))
                    continue;
                if (synonymSet.Contains(prop.Name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only when at least one wiring accessory has a label and every labeled one is "MS",
        /// ignoring case; unlabeled ones are ignored. Labels MS, ms and blank give true; MS and PIR
        /// give false. No accessories, none labeled or any exception give false.
        /// </summary>
        private bool ShouldUseLightsLikeSensorTessellation(RoomPerimeterData room)
        {
            try
            {
                var wiringPoints = _services.SensorBuilder.DetectWiringAccessoriesWithMetadata(room);
                if (wiringPoints == null || wiringPoints.Count == 0)
                    return false;

                var labeled = wiringPoints
                    .Where(s => !string.IsNullOrWhiteSpace(s.Label))
                    .ToList();
                if (labeled.Count == 0)
                    return false;

                return labeled.All(s => string.Equals(s.Label, "MS", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies extra grid lines from the DTO, dropping null entries, non-finite coordinates and
        /// blank axes, and trims the axis. Null is returned instead of an empty list, both when the
        /// input is empty and when nothing survives the filters.
        /// </summary>
        private static List<ExtraGridLine> MapExtraGridLines(ParamsDto p)
        {
            if (p?.extraGridLines == null || p.extraGridLines.Length == 0)
                return null;

            var list = new List<ExtraGridLine>(p.extraGridLines.Length);
            foreach (var e in p.extraGridLines)
            {
                if (e == null || !double.IsFinite(e.coord))
                    continue;
                var axis = (e.axis ?? string.Empty).Trim();
                if (axis.Length == 0)
                    continue;
                list.Add(new ExtraGridLine { Axis = axis, Coord = e.coord });
            }

            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// On explicit disposal, selection monitoring is stopped before the designer components and
        /// the base form are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopSelectionMonitoring();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: font-based scaling, a 600 by 400 client area, the icon from resources
        /// and manual start position, with layout suspended while these are set.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(GeneratorWeb));
            SuspendLayout();
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(600, 400);
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Name = "GeneratorWeb";
            base.StartPosition = FormStartPosition.Manual;
            ResumeLayout(false);
        }
    }
}
