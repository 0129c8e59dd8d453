/*
 * Moves parts of neighbouring donor cells into one target cell and rebuilds the cell list that is
 * sent back as JSON. All cells are first grown by half the gap, and SelectTransferParts chooses
 * the pieces to move. Those pieces are merged into the target outline and cut out of their donors.
 * Each resulting outline is then shrunk back, its column holes are rebuilt, and it either keeps or
 * loses its address and sourceIds. Invalid input returns null cells, and a transfer that would
 * leave any light uncovered returns the original cells unchanged.
 */
using Velveren.Common;
using RenteVo.Generator.Geometry;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Interface;
using RenteVo.Generator;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Returns an object whose cells property is null on invalid input, the untouched input
        /// array when nothing changes or coverage would be lost, and otherwise a list of new cell
        /// objects.
        /// </summary>
        private object ApplyTransfer(JToken data)
        {
            var cellsJson = data?["cells"] as JArray;
            var preUnionCellsJson = data?["preUnionCells"] as JArray;
            // A missing targetIdx becomes -1, so the range check below rejects it.
            var targetIdx = data?["targetIdx"]?.Value<int>() ?? -1;
            var preUnionIdxJson = data?["preUnionIndices"] as JArray;
            // A missing preUnionIndices array becomes an empty list, which the check below treats
            // as invalid input.
            List<int> preUnionIndices = (preUnionIdxJson != null ? preUnionIdxJson.Select(t => t.Value<int>()).ToList() : null) ?? new List<int>();
            // A negative gap is clamped to zero when the scale is computed.
            var gapF = data?["gap"]?.Value<double>() ?? 0.0; // щель F
            var columnsJson = data?["columns"] as JArray; // колонны для получения исходных отверстий
            
            if (cellsJson == null || cellsJson.Count == 0 ||
                preUnionCellsJson == null || preUnionCellsJson.Count == 0 ||
                targetIdx < 0 || targetIdx >= cellsJson.Count ||
                preUnionIndices.Count == 0)
            {
                return new { cells = (object)null };
            }

            // Фаза 1. Парсим ячейки в формат (outline, holesByComponent)
            var cellCells = ParseCellsFromJson(cellsJson);
            var preUnionCells = ParsePreUnionFromJson(preUnionCellsJson);
            // Исходные отверстия колонн.
            var columnHolesList = columnsJson != null ? ParsePreUnionFromJson(columnsJson) : null;
            // Точки lights — для распределения доноров и финальной проверки покрытия.
            var lightsJson = data?["lights"] as JArray;
            // A light with a missing or non-finite coordinate is dropped; for example, {"x":1}
            // gets y = NaN and is filtered out.
            var lightPointList = (lightsJson != null
                ? lightsJson.Select(t => (x: (t?["x"])?.Value<double>() ?? double.NaN, y: (t?["y"])?.Value<double>() ?? double.NaN))
                  .Where(p => double.IsFinite(p.x) && double.IsFinite(p.y)).ToList()
                : null) ?? new List<(double x, double y)>();

            // targetIdx was only checked against the raw array, so it is checked again against the
            // parsed list before that list is indexed.
            if (cellCells == null || cellCells.Count == 0 || preUnionCells == null || preUnionCells.Count == 0)
                return new { cells = (object)null };
            if (targetIdx < 0 || targetIdx >= cellCells.Count)
                return new { cells = (object)null };

            // Фаза 1 (continued). Применим preOffset к ячейкам ДО объединения (расширим каждую ячейку на scale)
            var scale = Math.Max(0.0, gapF) / 2.0;
            // Each cell is grown by scale here; ShrinkOutline with the same scale reverses this
            // for every outline taken from the grown cells.
            var expandedCellCells = ExpandCellsToPreOffset(cellCells, scale); // список (outline, holes by component)

            // Индексы preUnion-ячеек в допустимом диапазоне, без повторов
            var preUnionIdxSet = preUnionIndices.Where(i => i >= 0 && i < preUnionCells.Count).Distinct().ToList();
            if (preUnionIdxSet.Count == 0)
                return new { cells = (object)null };
            
            // Целевая ячейка (outline for building)
            var targetOutline = GetCellOutline(expandedCellCells[targetIdx]);
            if (targetOutline == null || targetOutline.Count < 3)
                return new { cells = (object)null };
            
            // Фаза 2. Список всех ячеек-доноров (outlines)
            var allDonorOutlines = new List<List<(double x, double y)>>();
            // The donor list keeps one entry per cell, including the target, so list positions
            // match cell indices and targetIdx identifies the target inside it.
            for (int i = 0; i < expandedCellCells.Count; i++)
            {
                allDonorOutlines.Add(GetCellOutline(expandedCellCells[i]));
            }

            // Фаза 3. Выбираем части доноров, передаваемые целевой ячейке.
            var transferBox = SelectTransferParts(
                targetOutline,
                preUnionIdxSet.Select(i => preUnionCells[i]).ToList(),
                allDonorOutlines,
                targetIdx,
                lightPointList,
                1.0);
            // DonorParts maps a donor cell index to the parts cut from it, and Parts holds every
            // part that the target receives.
            var donorParts = transferBox.DonorParts;
            var transferParts = transferBox.Parts;

            if (transferParts.Count == 0)
                return new { cells = cellsJson }; // нечего передавать — возвращаем исходные ячейки
            
            // Фаза 4. Объединяем таргет + вырезки (возможно multi-component → холы)
            var unionBuffer = new List<List<(double x, double y)>> { targetOutline };
            unionBuffer.AddRange(transferParts);
            var newTargetUnion = UnionPolygonsWithGapBridge(unionBuffer, 5.0);
            
            if (newTargetUnion == null || newTargetUnion.Count < 3)
                return new { cells = (object)null };
            
            // Фаза 5. Формируем новый JSON для cells: каждая ячейка = (outline, holes by component)
            var resultCells = new List<object>();
            // These lists hold only the cells that are actually emitted and feed the final
            // coverage check.
            var newCellOutlines = new List<List<(double x, double y)>>();
            var newCellHoles = new List<List<List<(double x, double y)>>>();
            var newCellIsTarget = new List<bool>();
            // The target's address and sourceIds are read from the input JSON before the loop,
            // because the target always keeps them.
            var targetAddress = (cellsJson[targetIdx] as JObject)?["address"]?.Value<string>();
            // sourceIds целевой ячейки
            var targetSourceIds = ((cellsJson[targetIdx] as JObject)?["sourceIds"] as JArray);
            
            // Each input cell yields at most one output cell, so indices in resultCells can differ
            // from input indices once a cell is dropped.
            for (int c = 0; c < cellCells.Count; c++) {
                var result = new List<List<(double x, double y)>>();
                var resultHoles = new List<List<List<(double x, double y)>>>();
                // Set when the outline comes from the ungrown cell, so it must not be shrunk
                // later.
                var usesOriginalOutline = false;
                if (c == targetIdx) {
                    result.Add(newTargetUnion);
                    resultHoles.Add(null);
                } else if (!donorParts.ContainsKey(c)) {
                    // untouched sibling — keep its outline
                    var orig = GetCellOutline(expandedCellCells[c]);
                    // If the grown outline is degenerate, the ungrown outline is used instead.
                    if (orig == null || orig.Count < 3) {
                        orig = GetCellOutline(cellCells[c]);
                        usesOriginalOutline = true;
                    }
                    if (orig != null && orig.Count >= 3) {
                        result.Add(orig);
                        resultHoles.Add(null);
                    }
                } else {
                    // donor cell — subtract each transferred part from its origin outline
                    var cellOriginal = GetCellOutline(expandedCellCells[c]);
                    // When the grown donor outline is degenerate, the ungrown outline is kept
                    // whole and no parts are subtracted from it.
                    if (cellOriginal == null || cellOriginal.Count < 3) {
                        var fallbackOutline = GetCellOutline(cellCells[c]);
                        usesOriginalOutline = true;
                        if (fallbackOutline != null && fallbackOutline.Count >= 3) {
                            result.Add(fallbackOutline);
                            resultHoles.Add(null);
                        }
                    } else {
                        // Each transferred part is subtracted from every current piece, and one
                        // subtraction may split a piece into several.
                        var polyPieces = new List<List<(double x, double y)>> { cellOriginal };
                        foreach (var part in donorParts[c]) {
                            var next = new List<List<(double x, double y)>>();
                            foreach (var poly in polyPieces) {
                                var diff = PolygonOperations.DifferencePolygonWithPolygon(poly, part);
                                if (diff != null) next.AddRange(diff);
                            }
                            polyPieces = next;
                        }
                        // Slivers with an area of 1e-6 or less are discarded; if nothing remains,
                        // the donor was consumed and is dropped.
                        var leftPieces = polyPieces.Where(p => p != null && p.Count >= 3 && PolygonOperations.PolygonAreaAbsolute(p) > 1.0e-6).ToList();
                        if (leftPieces.Count == 0) {
                            continue;
                        } else {
                            var cellOriginalAreaD = PolygonOperations.PolygonAreaAbsolute(cellOriginal);
                            var cellPiecesAreaD = leftPieces.Sum(PolygonOperations.PolygonAreaAbsolute);
                            // A donor left with 1% or less of its area is dropped; for example, an
                            // original area of 200 with 1.5 remaining falls under the limit of 2.
                            if (cellOriginalAreaD > 1.0e-6 && cellPiecesAreaD <= cellOriginalAreaD * 0.01) {
                                continue;
                            } else {
                                // Lights are matched against the donor's ungrown outline with a
                                // tolerance of 1.0.
                                var donorOwnerOutline = GetCellOutline(cellCells[c]);
                                var donorLights = donorOwnerOutline != null && donorOwnerOutline.Count >= 3
                                    ? lightPointList.Where(l => PolygonOperations.PointInPolygonOrOnBoundary(donorOwnerOutline, l.x, l.y, 1.0)).ToList()
                                    : new List<(double x, double y)>();
                                // Survivor is an index into leftPieces; a negative value drops the
                                // donor. Only the survivor piece is emitted, together with the
                                // holes stored under its index.
                                var s = SplitDonorPieces(leftPieces, donorLights);
                                if (s.Survivor < 0) {
                                    continue;
                                } else {
                                    result.Add(leftPieces[s.Survivor]);
                                    resultHoles.Add(s.Holes.TryGetValue(s.Survivor, out var h) ? h : null);
                                }
                            }
                        }
                    }
                }
                
                // Every branch above adds at most one outline, so this loop runs zero or one time.
                for (int outlinePieceIdx = 0; outlinePieceIdx < result.Count; outlinePieceIdx++) {
                    var walledHoles = resultHoles[outlinePieceIdx];
                    var outlinePiece = result[outlinePieceIdx];
                    if (outlinePiece == null || outlinePiece.Count < 3) continue;
                    // Shrinking by scale undoes the earlier growth; fallback outlines were never
                    // grown and are used as they are.
                    var finalOutline = usesOriginalOutline ? outlinePiece : ShrinkOutline(outlinePiece, scale);
                    
                    List<List<(double x, double y)>> scaledHoles = new();
                    if (walledHoles != null && walledHoles.Count > 0) {
                         foreach (var h in walledHoles) {
                             // Holes are grown by the same scale the outline shrinks by, then
                             // clipped to the final outline so that no hole area lies outside it.
                             var sh = PolygonOperations.OffsetPolygonOutward(h, scale);
                             if (sh != null && sh.Count >= 3) {
                                 var clippedParts = PolygonOperations.IntersectPolygonWithPolygon(finalOutline, sh);
                                 if (clippedParts != null) {
                                     foreach(var part in clippedParts)
                                         if (part != null && part.Count >= 3 && PolygonOperations.PolygonAreaAbsolute(part) > 1.0e-6)
                                             scaledHoles.Add(part);
                                 }
                             }
                         }
                    }

                    // Фаза 5: отверстия колонн для этой ячейки.
                    // Для нетронутых соседей — собственные отверстия cellCells[c].Item2.
                    // Для целевой ячейки и доноров — заново из колонн.
                    List<List<(double x, double y)>> columnHolesInside;
                    // Untouched neighbours keep their parsed holes, while the target and donors
                    // changed shape, so their holes are rebuilt from the columns.
                    if (c != targetIdx && !donorParts.ContainsKey(c)) {
                        columnHolesInside = cellCells[c].Item2 ?? new List<List<(double x, double y)>>();
                    } else {
                        columnHolesInside = ComputeHolesFromColumns(finalOutline, columnHolesList);
                    }
                    // combinedHoles shares scaledHoles unless column holes exist; in that case it
                    // becomes a copy, so scaledHoles itself is not extended.
                    var combinedHoles = scaledHoles;
                    if (columnHolesInside.Count > 0) {
                        combinedHoles = scaledHoles.ToList();
                        combinedHoles.AddRange(columnHolesInside);
                    }

                    // Normalization may replace the outer polygon, so both the outline and the
                    // holes are taken from its result.
                    var normalized = NormalizeCellGeometryForCutouts(finalOutline, combinedHoles);
                    finalOutline = normalized.OuterPolygon;
                    var holesForJson = normalized.HolesByComponent;
                    // If this value exceeds 1e-3 and columns exist, the holes are rebuilt from the
                    // columns alone, which discards the grown donor holes.
                    var unmaskedArea = ComputeUnmaskedColumnArea(finalOutline, holesForJson, columnHolesList);
                    if (unmaskedArea > 1.0e-3 && columnHolesList != null && columnHolesList.Count > 0) {
                        // Колонны вырезаны не полностью — пересчитываем отверстия только из колонн.
                        var cutout = NormalizeCellGeometryForCutouts(finalOutline, ComputeHolesFromColumns(finalOutline, columnHolesList));
                        finalOutline = cutout.OuterPolygon;
                        holesForJson = cutout.HolesByComponent;
                        unmaskedArea = ComputeUnmaskedColumnArea(finalOutline, holesForJson, columnHolesList);
                    }
                    var finalArea = PolygonOperations.PolygonAreaAbsolute(finalOutline);
                    // A zero-area outline gives a ratio of 0 but is still skipped by the area
                    // test; an area of 100 with 85 unmasked gives 0.85, and that cell is skipped.
                    var unmaskedRatio = finalArea > 1.0e-6 ? unmaskedArea / finalArea : 0.0;
                    // Ячейку, почти целиком занятую колоннами, пропускаем.
                    if (!(finalArea > 1.0e-6 && unmaskedRatio >= 0.80)) {
                    var holesJson = holesForJson.Select(h => h.Select(p => new { x = p.x, y = p.y }).ToList()).Cast<object>().ToList();
                    // address и sourceIds соседа сохраняются, если в его исходном контуре нет точек lights
                    // либо хотя бы одна из них осталась внутри нового контура.
                    var addressDonorOutline = (c != targetIdx) ? GetCellOutline(cellCells[c]) : null;
                    var addressDonorsInside = (addressDonorOutline != null && addressDonorOutline.Count >= 3)
                        ? lightPointList.Where(l => PolygonOperations.PointInPolygonOrOnBoundary(addressDonorOutline, l.x, l.y, 1.0)).ToList()
                        : new List<(double x, double y)>();
                    // For example, a donor with lights A and B keeps its address if B is still
                    // inside it after A moved to the target. If both lights moved, its address and
                    // sourceIds are dropped.
                    var adoptedAddress = (c == targetIdx) || addressDonorsInside.Count == 0 || addressDonorsInside.Any(l => PolygonOperations.PointInPolygonOrOnBoundary(finalOutline, l.x, l.y, 1.0));
                    var frSrc = (c == targetIdx) ? targetSourceIds : (adoptedAddress ? ((cellsJson[c] as JObject)?["sourceIds"] as JArray) : null);
                    // Missing ids become 0 and are removed together with any other non-positive
                    // id; an empty result is written as null.
                    var frSrcList = frSrc?.Select(x => x?.Value<int>() ?? 0).Where(x => x > 0).ToList();
                    // A blank address becomes null in the output, and any other address is
                    // trimmed.
                    var cellAddress = c == targetIdx ? (targetAddress ?? "")
                                : adoptedAddress ? ((cellsJson[c] as JObject)?["address"]?.Value<string>() ?? "")
                                : string.Empty;
                    resultCells.Add(new {
                        outline = finalOutline.Select(p => new { x = p.x, y = p.y }).ToList(),
                        columns = holesJson,
                        sourceIds = (frSrcList != null && frSrcList.Count > 0) ? frSrcList : null,
                        address = string.IsNullOrWhiteSpace(cellAddress) ? null : cellAddress.Trim()
                    });
                    newCellOutlines.Add(finalOutline);
                    newCellHoles.Add(holesForJson);
                    newCellIsTarget.Add(c == targetIdx);
                    }
                }
            }
            
            // Проверка: точка, покрытая исходными ячейками, должна остаться покрытой новыми; иначе возвращаем исходные ячейки
            var lightsOutside = lightPointList
                .Where(l => CoveredByAnyCell(cellCells.Select(c => GetCellOutline(c)).ToList(), null, l))
                .Where(l => !CoveredByAnyCell(newCellOutlines, newCellHoles, l)).ToList();
            // A light inside some original outline (holes ignored) but inside no new outline
            // outside its holes rejects the whole transfer, and the original cells are returned.
            if (lightsOutside.Count > 0) return new { cells = cellsJson };

            // On success the rebuilt cells replace the input, and dropped donors are simply
            // absent.
            return new { cells = resultCells };
        }

    }
    
}
