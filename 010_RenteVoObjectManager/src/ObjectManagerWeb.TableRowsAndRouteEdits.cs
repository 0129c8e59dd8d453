/*
 * Turns geometry meshes into row dictionaries for a web table and handles page requests that edit
 * routes or delete objects. Leaf rows hold one value per header, keyed by the transliterated
 * header name. Group rows for cabinet, line or category reuse those keys, so their totals can be
 * worked out from the leaf rows. The route handlers read a JSON payload, call `_handling`, and
 * report the result to the page through `SendMessage`. After a successful edit they drop cached
 * port and member data and set `_reconnectAckPending`, which makes later swap and reverse requests
 * refuse until it is reset. Closing the form detaches event handlers only when the window is
 * really closing, not when it is just hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Velveren.Common;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Properties;
using RenteVo.ObjectManager.Services;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace RenteVo.ObjectManager
{
    public partial class ObjectManagerWeb : WebForm
    {
        /// <summary>
        /// Returns a sorted copy of the entries and leaves the map unchanged. Because
        /// `CompareGroupKey` is used, keys "2" and "10" come out as 2 then 10, while a plain string
        /// sort would put "10" first.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, T>> SortedKeys<T>(Dictionary<string, T> map)
        {
            var list = map.ToList();
            list.Sort((a, b) => CompareGroupKey(a.Key, b.Key));
            return list;
        }

        /// <summary>
        /// Null keys count as empty strings. If both keys parse as numbers under the invariant
        /// culture, they are compared as numbers. Otherwise a case-insensitive current-culture
        /// comparison decides, so "a" and "A" compare equal. `NumberStyles.Any` also accepts
        /// thousands separators, so "1,000" compares as 1000.
        /// </summary>
        private static int CompareGroupKey(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            double da, db;
            if (double.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out da) &&
                double.TryParse(b, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out db))
            {
                return da.CompareTo(db);
            }
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Titles for group rows. A null or empty key gets a fixed fallback label instead of a
        /// prefix followed by nothing.
        /// </summary>
        private static string CabTitle(string cab) => string.IsNullOrEmpty(cab) ? "Без шкафа" : "Шкаф " + cab;
        private static string LinTitle(string lin) => string.IsNullOrEmpty(lin) ? "Без линии" : "Линия " + lin;
        private static string GrpTitle(string grp) => string.IsNullOrEmpty(grp) ? "Без категории" : grp;

        /// <summary>
        /// Builds one leaf row: each header's cell text under its transliterated name, then `id`
        /// and `parentid`. The capacity of headers + 3 leaves room for `id`, `parentid` and the
        /// optional `treeHost` flag.
        /// </summary>
        private Dictionary<string, object> MeshToRow(Velveren.Geometry.Mesh mm, int parentId, List<string> headers, bool treeHost = false)
        {
            var meshRow = new Dictionary<string, object>(headers.Count + 3);
            foreach (var header in headers)
            {
                string value = GetMeshColumnCell(mm, header) ?? "";
                float dummyFloat;
                // A value that parses as a float in the current culture has its commas turned into
                // dots, so the page always gets a dot decimal. For example, "3,5" under a
                // comma-decimal culture becomes "3.5". Text that does not parse keeps its commas.
                if (float.TryParse(value, out dummyFloat)) value = value.Replace(",", ".");
                meshRow[header.Transliterate()] = value;
            }
            meshRow["id"] = mm.id;
            meshRow["parentid"] = parentId;
            // The flag is added only when true. `IsTreeHost` treats a missing key as false.
            if (treeHost) meshRow["treeHost"] = true;
            return meshRow;
        }

        /// <summary>
        /// Accepts a boolean, or any value whose text is "true" in any letter case. A null row, a
        /// missing key or a null value gives false.
        /// </summary>
        private static bool IsTreeHost(Dictionary<string, object> row)
        {
            object v;
            if (row == null || !row.TryGetValue("treeHost", out v) || v == null) return false;
            if (v is bool b) return b;
            return string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognises the name column by three header spellings, ignoring case. A null header
        /// becomes "" and gives false.
        /// </summary>
        private static bool IsNameHeader(string header)
        {
            string h = header?.ToUpperInvariant() ?? "";
            return h == "NAME" || h == "НАИМЕНОВАНИЕ" || h == "НАЗВАНИЕ";
        }

        /// <summary>
        /// Copies the host row's values into a group row for every header except name columns, `id`
        /// and `parentid`. The group therefore keeps its own title and identity while showing the
        /// host's data. The host's positive id is then stored as `hostId`. Last, the totals from
        /// `calcByField` are recalculated from the leaves, and they overwrite any host value copied
        /// into the same field. A null group, host row or header list leaves the group untouched.
        /// </summary>
        private static void OverlayHostOnGroup(Dictionary<string, object> group, Dictionary<string, object> hostRow,
            List<string> headers, Dictionary<string, (string topCalc, int? prec)> calcByField,
            List<Dictionary<string, object>> leaves)
        {
            if (group == null || hostRow == null || headers == null) return;
            foreach (var header in headers)
            {
                if (IsNameHeader(header)) continue;
                string field = header.Transliterate();
                if (field == "id" || field == "parentid") continue;
                object v;
                // A header the host row lacks leaves the group's current value for that field in
                // place.
                if (hostRow.TryGetValue(field, out v)) group[field] = v;
            }
            if (TryRowInt(hostRow, "id", out var hid) && hid > 0) group["hostId"] = hid;
            if (calcByField == null) return;
            foreach (var kv in calcByField)
                group[kv.Key] = AggregateField(kv.Value.topCalc, leaves, kv.Key, kv.Value.prec);
        }

        /// <summary>
        /// Starts every header field as empty text, except name columns, which get the title. It
        /// then sets `id` and `parentid`, and fills each field in `calcByField` with a total over
        /// the leaves. Example: {"Length": ("sum", 2)} with leaf values "1.234" and "2" gives
        /// Length = 3.23.
        /// </summary>
        private static Dictionary<string, object> GroupRow(int id, int parentId, string title,
            List<string> headers, List<Dictionary<string, object>> leaves,
            Dictionary<string, (string topCalc, int? prec)> calcByField, bool isLineGroup = false)
        {
            var group = new Dictionary<string, object>(headers.Count + 3);
            foreach (var header in headers)
            {
                var field = header.Transliterate();
                var h = header.ToUpperInvariant();
                if (h == "NAME" || h == "НАИМЕНОВАНИЕ" || h == "НАЗВАНИЕ") group[field] = title;
                else group[field] = "";
            }
            group["id"] = id;
            group["parentid"] = parentId;
            // Like `treeHost`, this marker is present only when true.
            if (isLineGroup) group["isLineGroup"] = true;
            if (calcByField != null)
            {
                foreach (var kv in calcByField)
                    group[kv.Key] = AggregateField(kv.Value.topCalc, leaves, kv.Key, kv.Value.prec);
            }
            return group;
        }

        /// <summary>
        /// Picks the number of decimal places in priority order: the formatter's precision, then
        /// the top-calc precision, then 2 for the "money" formatter. Null means no rounding.
        /// </summary>
        private static int? ColumnPrecision(Column c)
        {
            if (c == null) return null;
            if (c.FormatterParams?.Precision != null) return c.FormatterParams.Precision;
            if (c.TopCalcParams?.Precision != null) return c.TopCalcParams.Precision;
            if (string.Equals(c.Formatter, "money", StringComparison.OrdinalIgnoreCase)) return 2;
            return null;
        }

        /// <summary>
        /// Works out a group's value for one field from its leaf rows. The result is an int for
        /// "count", a double for the numeric totals, and an empty string when there is no data or
        /// the `topCalc` name is unknown.
        /// </summary>
        private static object AggregateField(string topCalc, List<Dictionary<string, object>> leaves, string field, int? prec = null)
        {
            switch (topCalc)
            {
                case "count":
                {
                    int n = 0;
                    foreach (var m in leaves)
                    {
                        object v;
                        // A leaf counts only if the key exists and its text is not blank. Values
                        // "5", "" and null give a count of 1.
                        if (m.TryGetValue(field, out v) && v != null && !string.IsNullOrWhiteSpace(v.ToString())) n++;
                    }
                    return n;
                }
                case "sum":
                case "avg":
                case "min":
                case "max":
                {
                    var vals = new List<double>();
                    foreach (var m in leaves)
                    {
                        object v;
                        double d;
                        // Only values `TryParseNum` can read take part, so text cells are skipped
                        // rather than treated as zero.
                        if (m.TryGetValue(field, out v) && TryParseNum(v, out d)) vals.Add(d);
                    }
                    // Returns an empty string instead of 0, so a group with no numeric data shows
                    // a blank cell.
                    if (vals.Count == 0) return "";
                    double r;
                    switch (topCalc)
                    {
                        case "sum": r = vals.Sum(); break;
                        case "avg": r = vals.Average(); break;
                        case "min": r = vals.Min(); break;
                        case "max": r = vals.Max(); break;
                        default: r = 0; break;
                    }
                    if (prec != null)
                        r = Math.Round(r, Math.Clamp(prec.Value, 0, 15), MidpointRounding.AwayFromZero);
                    return r;
                }
                default:
                    return "";
            }
        }

        /// <summary>
        /// Turns commas into dots before parsing under the invariant culture, so "3,5" reads as
        /// 3.5. Text with both separators, such as "1,234.5", becomes "1.234.5" and does not parse.
        /// A null value gives false with n = 0.
        /// </summary>
        private static bool TryParseNum(object v, out double n)
        {
            n = 0;
            if (v == null) return false;
            return double.TryParse(v.ToString().Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out n);
        }

        private string GetMeshColumnCell(Velveren.Geometry.Mesh mm, string h)
        {
            // ID, UID, NAME and TYPE are read straight from mesh fields, with the header compared
            // in upper case. All other headers are looked up among the mesh properties.
            switch (h.ToUpperInvariant())
            {
                case "ID": return mm.id.ToString();
                case "UID": return mm.uid.ToString();
                case "NAME": return mm.name;
                case "TYPE": return mm.type;
            }
            // When `_handling.sinonims` returns a name list for the header, a property with any of
            // those names matches. This lets one column read properties that are named
            // differently.
            var syn = _handling.sinonims.SynonymToArray(h);
            if (syn != null)
            {
                var p = mm.properties?.Find(a => syn.Contains(a.Name)).Value;
                return p?.ToString();
            }
            // Without a synonym list, only a property whose name is exactly the header,
            // case-sensitive, matches.
            return mm.properties?.Find(a => a.Name == h).Value?.ToString();
        }

        /// <summary>
        /// Maps a settings column to the column model the page uses. The field is transliterated so
        /// it matches the row keys. The precision from `ColumnPrecision` goes into both
        /// `formatterParams` and `topCalcParams`.
        /// </summary>
        private static RenteVo.ObjectManager.Model.Column ToUiColumn(Column c)
        {
            var topCalcParams = c.TopCalcFormatterParams == null ? null : new RenteVo.ObjectManager.Model.TopCalcFormatterParams
            {
                dangerClass = c.TopCalcFormatterParams.DangerClass,
                dangerLevel = c.TopCalcFormatterParams.DangerLevel,
                defaultClass = c.TopCalcFormatterParams.DefaultClass,
                warningClass = c.TopCalcFormatterParams.WarningClass,
                warningLevel = c.TopCalcFormatterParams.WarningLevel
            };

            int? precision = ColumnPrecision(c);
            string formatter = c.Formatter ?? "";
            // Formatter parameters are built when the settings have some or when a precision is
            // derived. For example, a "money" column with no parameters still gets precision 2.
            object formatterParams = c.FormatterParams != null || precision != null
                ? (object)new RenteVo.ObjectManager.Model.FormatterParams { precision = c.FormatterParams?.Precision ?? precision }
                : null;
            // A "limit" top-calc formatter with threshold parameters switches the cell formatter
            // to "limit" as well, using the thresholds. If the cell formatter is already "limit",
            // it keeps its name but swaps its precision parameters for the thresholds.
            if (string.Equals(c.TopCalcFormatter, "limit", StringComparison.OrdinalIgnoreCase)
                && topCalcParams != null)
            {
                formatter = "limit";
                formatterParams = topCalcParams;
            }
            else if (string.Equals(formatter, "limit", StringComparison.OrdinalIgnoreCase)
                && topCalcParams != null)
            {
                formatterParams = topCalcParams;
            }

            return new RenteVo.ObjectManager.Model.Column
            {
                title = c.Title,
                field = c.Name.Transliterate(),
                topCalc = c.TopCalc,
                topCalcParams = precision != null ? new RenteVo.ObjectManager.Model.TopCalcParams { precision = precision } : null,
                hozAlign = c.HozAlign,
                formatter = formatter,
                formatterParams = formatterParams,
                editor = c.Editor,
                sorter = c.Sorter,
                topCalcFormatter = c.TopCalcFormatter,
                topCalcFormatterParams = topCalcParams
            };
        }

        /// <summary>
        /// Row context menu sent to the page. `ActionName` is the key the page sends back when an
        /// item is chosen. Only "Select" and "CopyNumberingFromRoutesToElectricalLines" have
        /// `MultipleSelection` set.
        /// </summary>
        private List<RenteVo.ObjectManager.Model.Menu> GetRowMenu()
        {
            var menu = new List<RenteVo.ObjectManager.Model.Menu>{
                new RenteVo.ObjectManager.Model.Menu{ActionName="Select", Title="Выделить", MultipleSelection=true},
                new RenteVo.ObjectManager.Model.Menu{ActionName="SelectAndShow", Title="Выделить и показать", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="SelectLine", Title="Выделить линию", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="SelectLineWithCables", Title="Линия (+ коммуникации и шкаф)", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="SelectBranch", Title="Выделить ветвь", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="SelectBranchWithComms", Title="Ветвь (+ коммуникации и шкаф)", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="FillRoutes", Title="Заполнить маршруты", MultipleSelection=false},
                new RenteVo.ObjectManager.Model.Menu{ActionName="DefineDivicePosition", Title="Определить положения устройств", MultipleSelection=false},
                  new RenteVo.ObjectManager.Model.Menu{ActionName="ConnectDeviceControl", Title="Передать свойства устройства -> контролы", MultipleSelection=false},
                    new RenteVo.ObjectManager.Model.Menu{ActionName="ConnectControlDevice", Title="Передать свойства контролы -> устройства", MultipleSelection=false},
                    new RenteVo.ObjectManager.Model.Menu{ActionName="CopyNumberingFromTextToControls", Title="Перенести нумерацию из текста в контролы", MultipleSelection=false}, new RenteVo.ObjectManager.Model.Menu{ActionName="CopyNumberingFromRoutesToElectricalLines", Title="Перенести CAB/LIN/DEV с трасс на линии электросети", MultipleSelection=true}
            };
            return menu;
        }

        private void ObjectManagerWeb_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When the user closes a form that is set to hide and keep its web view, teardown is
            // skipped, so `MeshesChanged` stays subscribed while the window is hidden. Every other
            // close reason detaches and tears down. The base handler runs in both cases.
            if (!(HideWindowOnCloseKeepWebView && e.CloseReason == CloseReason.UserClosing))
            {
                _handling.selectedMeshes.CollectionChanged -= MeshesChanged;
                // The session unsubscribe is wrapped, so an exception there does not stop the rest
                // of the teardown or the base close handler.
                try
                {
                    ZigguratDesktopSession.Instance.SessionChanged -= OnHostZigguratSessionChanged;
                }
                catch
                {
                }
                TearDownReloadScheduling("closing");
                NumeratorHotkeys.Ensure(allowAttach: true);
            }
            base.WebForm_FormClosing(sender, e);
        }

        /// <summary>
        /// Clears the scope flag, the current ids and the selected meshes. If a web view exists, it
        /// then sends the page a full empty result built the same way as a normal selection, so
        /// items, graph, columns and device analysis all match. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        public void ClearSelectionState()
        {
            try
            {
                _tableScopeProject = false;
                // Ids and meshes are cleared under the `currentIds` lock, so other code that locks
                // the same list never sees one cleared without the other.
                lock (_handling.currentIds)
                {
                    _handling.currentIds.Clear();
                    _handling.selectedMeshes.Clear();
                    _handling.selectedMeshes.AddRange(new List<Velveren.Geometry.Mesh>());
                }
                // With no web view there is nothing to send, but the selection state has already
                // been cleared.
                if (ActiveCoreWebView2 == null) return;
                var table = new List<Velveren.Geometry.Mesh>();
                _handling.CreateTree(table);
                var res = new RenteVo.ObjectManager.Model.Meshes();
                var cols = LoadColumnsOrEmpty();
                // With no configured columns, the table falls back to ID, NAME and TYPE, which
                // `GetMeshColumnCell` reads directly from the mesh.
                var neededNames = cols.Count > 0 ? cols.Select(c => c.Name).ToList() : new List<string> { "ID", "NAME", "TYPE" };
                res.Items = BuildCabLinGrpItems(table, neededNames, cols);
                res.Graph = RenteVo.ObjectManager.Services.GraphDtoBuilder.Build(table, MeshProp, "selection");
                SnapshotTable(table, res.Items, neededNames, cols);
                // Columns keep the order of `neededNames`. A name missing from the settings gets a
                // plain column with only its title and transliterated field.
                foreach (var col in neededNames)
                {
                    var rc = cols.FirstOrDefault(p => p.Name == col);
                    if (rc != null) res.Columns.Add(ToUiColumn(rc));
                    else res.Columns.Add(new RenteVo.ObjectManager.Model.Column { title = col, field = col.Transliterate() });
                }
                res.DeviceAnalysis = CalculateDeviceAnalysis(table);
                res.Scope = "selection";
                SendMessage("SelectedItems", res);
                SendMessage("GraphDto", res.Graph);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error clearing selection state on project close");
            }
        }

        /// <summary>
        /// Reads `routeId`, `objectId`, `end`, `portIndex` and `breakRouteId`. Missing ints become
        /// 0, except `portIndex`, which becomes -1. It then asks `_handling` to reconnect that
        /// route end to the object's port. Returns false with a message only when the payload is
        /// unreadable, or when the reconnect fails and no loop confirmation is sent.
        /// </summary>
        private bool HandleReconnectRoute(object data, List<string> resultMessage)
        {
            // A `JToken` is used as is, and any other non-null object is converted. Only a JSON
            // object passes, so an array or null ends in the failure message.
            var payload = (data as JToken ?? (data == null ? null : JToken.FromObject(data))) as JObject;
            if (payload == null)
            {
                resultMessage.Add("Не удалось прочитать переподключение.");
                return false;
            }

            int routeId = payload.Value<int?>("routeId") ?? 0;
            int objectId = payload.Value<int?>("objectId") ?? 0;
            int portIndex = payload.Value<int?>("portIndex") ?? -1;
            string end = payload.Value<string>("end");
            int breakRouteId = payload.Value<int?>("breakRouteId") ?? 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!_handling.ReconnectRoute(routeId, end, objectId, portIndex, out int newRouteId,
                out string error, breakRouteId))
            {
                // If the failure recorded a loop route, the page gets a confirmation carrying the
                // original request, and the call counts as handled with no error text.
                if (RouteReconnect.LastLoopRouteId > 0 &&
                    SendLoopConfirm(error, new JObject
                    {
                        ["kind"] = "reconnect",
                        ["routeId"] = routeId,
                        ["end"] = end,
                        ["objectId"] = objectId,
                        ["portIndex"] = portIndex
                    }))
                    return true;
                resultMessage.Add(string.IsNullOrWhiteSpace(error)
                    ? "Не удалось переподключить трассу."
                    : error);
                return false;
            }

            _logger.Info("[OM-perf] reconnect.renga routeId={0} newRouteId={1} end={2} objectId={3} port={4} ms={5}",
                routeId, newRouteId, end, objectId, portIndex, sw.ElapsedMilliseconds);
            SendMessage("RouteReconnected", new
            {
                routeId,
                newRouteId,
                end,
                objectId,
                portIndex,
                ms = sw.ElapsedMilliseconds
            });
            // Getting the same route id back means the route was already on that port, so the
            // message differs.
            resultMessage.Add(newRouteId == routeId
                ? "Трасса уже на этом порту."
                : "Трасса переподключена. Путь строит Renga заново.");
            // Drops the port cache for the object and both route ids, and their member-cache
            // entries. It also marks the operation as this form's own and starts the fallback
            // timer. `_reconnectAckPending` makes swap and reverse refuse until it is reset.
            InvalidatePortCache(objectId, routeId, newRouteId);
            _keepPortCacheOnce = true;
            _keepMembersCacheOnce = true;
            _routeMembersCache.Remove(routeId);
            _routeMembersCache.Remove(newRouteId);
            _reconnectAckPending = true;
            MarkOwnStructureOp();
            StartReconnectFallbackTimer();
            return true;
        }

        /// <summary>
        /// Deletes a batch of objects. Only the ids the import reports as deleted have their caches
        /// cleared and are sent back, so a partial success reports fewer than requested. An empty
        /// request is reported to the page as handled, and returns true.
        /// </summary>
        private bool HandleDeleteObjects(object data, List<string> resultMessage)
        {
            // Keeps distinct positive ids: [3, 0, 3, -1, 7] becomes [3, 7]. An unparseable payload
            // gives an empty list.
            var ids = ParseIntIdList(data)
                ?.Where(i => i > 0)
                .Distinct()
                .ToList() ?? new List<int>();
            if (ids.Count == 0)
            {
                SendMessage("ObjectsDeleteFailed", new { requested = 0, error = "Нечего удалять" });
                return true;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            IReadOnlyList<int> deletedIds;
            try
            {
                deletedIds = _handling.import.DeleteObjectsBatch(ids) ?? Array.Empty<int>();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[OM-perf] delete.failed");
                deletedIds = Array.Empty<int>();
            }

            _logger.Info("[OM-perf] delete requested={0} deleted={1} ms={2}",
                ids.Count, deletedIds.Count, sw.ElapsedMilliseconds);
            if (deletedIds.Count == 0)
            {
                SendMessage("ObjectsDeleteFailed", new
                {
                    requested = ids.Count,
                    error = "Не удалось удалить объекты."
                });
                resultMessage.Add("Не удалось удалить объекты.");
                return false;
            }

            foreach (var id in deletedIds)
            {
                _graphPortCache.Remove(id);
                _routeMembersCache.Remove(id);
            }

            SendMessage("ObjectsDeleted", new
            {
                requested = ids.Count,
                deleted = deletedIds.Count,
                ids = deletedIds
            });
            return true;
        }

        /// <summary>
        /// Returns false when no loop route is recorded, so the caller falls back to its plain
        /// error. Otherwise it describes that route, which also yields the loop object and junction
        /// ids. It then sends the page the request, the route to break and the error.
        /// </summary>
        private bool SendLoopConfirm(string error, JObject request)
        {
            int rid = RouteReconnect.LastLoopRouteId;
            if (rid <= 0) return false;
            int loopObj, junction;
            string desc = RouteReconnect.DescribeRoute(_handling?.import?.RengaApp, rid,
                out loopObj, out junction);
            _logger.Info("[OM-perf] connect.loop kind={0} break={1} ({2})",
                request.Value<string>("kind"), rid, desc);
            SendMessage("RouteLoopConfirm", new
            {
                request,
                breakRouteId = rid,
                objectId = loopObj,
                junctionId = junction,
                description = desc,
                error
            });
            return true;
        }

        /// <summary>
        /// Works in two phases. Without `confirm` equal to true, it only previews and sends the
        /// incoming routes and their descriptions for the user to confirm. With confirmation it
        /// performs the swap. Every outcome returns true, and errors go only to the page, not to
        /// `resultMessage`. A missing payload passes object 0 and ports -1 on unchanged.
        /// </summary>
        private bool HandleSwapRoutePorts(object data, List<string> resultMessage)
        {
            var payload = (data as JToken ?? (data == null ? null : JToken.FromObject(data))) as JObject;
            int objectId = payload?.Value<int?>("objectId") ?? 0;
            int portA = payload?.Value<int?>("portA") ?? -1;
            int portB = payload?.Value<int?>("portB") ?? -1;

            // A missing or false `confirm` means preview. Only an explicit true performs the swap.
            bool confirm = payload?.Value<bool?>("confirm") == true;
            if (!confirm)
            {
                if (!_handling.PreviewSwapRoutePorts(objectId, portA, portB, out int inA, out int inB,
                    out int indA, out int indB, out string previewError))
                {
                    SendMessage("RouteSwapFailed", new
                    {
                        objectId, portA, portB,
                        error = previewError ?? "Нельзя поменять трассы"
                    });
                    return true;
                }

                var app = _handling?.import?.RengaApp;
                SendMessage("RouteSwapConfirm", new
                {
                    objectId, portA, portB,
                    inA, inB,
                    fromA = RouteReconnect.DescribeRoute(app, inA, out _, out _),
                    fromB = RouteReconnect.DescribeRoute(app, inB, out _, out _),
                    indA, indB
                });
                return true;
            }

            // The busy check applies only to the confirm phase. A preview may still run while an
            // earlier edit awaits acknowledgement.
            if (_reconnectAckPending)
            {
                _logger.Info("[OM-perf] swap.busy obj={0} {1}<->{2}", objectId, portA, portB);
                SendMessage("RouteSwapFailed", new
                {
                    objectId,
                    portA,
                    portB,
                    error = "Подождите: предыдущее соединение ещё применяется"
                });
                return true;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!_handling.SwapRoutePorts(objectId, portA, portB,
                out int newInA, out int newInB, out int outA, out int outB, out string error))
            {
                _logger.Info("[OM-perf] swap.failed obj={0} {1}<->{2} error={3}", objectId, portA, portB, error);
                SendMessage("RouteSwapFailed", new
                {
                    objectId, portA, portB,
                    error = string.IsNullOrWhiteSpace(error) ? "Не удалось поменять трассы местами" : error
                });
                return true;
            }

            _logger.Info("[OM-perf] swap.renga obj={0} {1}<->{2} routes {3},{4} -> {5},{6} ms={7}",
                objectId, portA, portB, outA, outB, newInA, newInB, sw.ElapsedMilliseconds);
            SendMessage("RouteSwapped", new
            {
                objectId, portA, portB,
                newInA, newInB, outA, outB,
                ms = sw.ElapsedMilliseconds
            });
            // Each swapped pair of old and new route ids is invalidated for the object, and all
            // four member-cache entries are dropped.
            InvalidatePortCache(objectId, objectId, newInA, outA);
            InvalidatePortCache(objectId, objectId, newInB, outB);
            _keepMembersCacheOnce = true;
            _routeMembersCache.Remove(outA);
            _routeMembersCache.Remove(outB);
            _routeMembersCache.Remove(newInA);
            _routeMembersCache.Remove(newInB);
            _reconnectAckPending = true;
            MarkOwnStructureOp();
            StartReconnectFallbackTimer();
            return true;
        }

        /// <summary>
        /// Reverses the direction of one route. The new route id and both end objects come back
        /// from `_handling`, and their port caches and both route ids' member entries are dropped.
        /// Only a non-positive route id returns false; later failures are reported to the page and
        /// return true.
        /// </summary>
        private bool HandleReverseRoute(object data, List<string> resultMessage)
        {
            var payload = (data as JToken ?? (data == null ? null : JToken.FromObject(data))) as JObject;
            int routeId = payload?.Value<int?>("routeId") ?? 0;
            if (routeId <= 0)
            {
                SendMessage("RouteReverseFailed", new { routeId });
                return false;
            }

            // While an earlier edit is still unacknowledged, the reverse is refused with a wait
            // message, so edits to the same ports do not overlap.
            if (_reconnectAckPending)
            {
                _logger.Info("[OM-perf] reverse.busy route={0}", routeId);
                SendMessage("RouteReverseFailed", new
                {
                    routeId,
                    error = "Подождите: предыдущее соединение ещё применяется"
                });
                return true;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!_handling.ReverseRoute(routeId,
                out int newRouteId, out int startObjId, out int endObjId, out string error))
            {
                _logger.Info("[OM-perf] reverse.failed route={0} error={1}", routeId, error);
                SendMessage("RouteReverseFailed", new
                {
                    routeId,
                    error = string.IsNullOrWhiteSpace(error) ? "Не удалось развернуть трассу" : error
                });
                return true;
            }

            _logger.Info("[OM-perf] reverse.renga route={0} newRouteId={1} {2}->{3} ms={4}",
                routeId, newRouteId, startObjId, endObjId, sw.ElapsedMilliseconds);
            SendMessage("RouteReversed", new
            {
                routeId,
                newRouteId,
                startObjId,
                endObjId,
                ms = sw.ElapsedMilliseconds
            });

            // Both end objects are passed, because reversing changes which port each end uses,
            // under both the old and new route ids.
            InvalidatePortCache(startObjId, endObjId, newRouteId, routeId);
            _keepPortCacheOnce = true;
            _keepMembersCacheOnce = true;
            _routeMembersCache.Remove(routeId);
            _routeMembersCache.Remove(newRouteId);
            _reconnectAckPending = true;
            MarkOwnStructureOp();
            StartReconnectFallbackTimer();
            return true;
        }
    }
}
