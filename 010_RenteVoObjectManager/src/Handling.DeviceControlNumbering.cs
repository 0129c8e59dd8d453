/*
 * Pairs device meshes with control meshes in the loaded model and reports where their numbering
 * disagrees. Meshes are bucketed first by the value of a group property and then by the level
 * elevation they sit on. Within each bucket a device is paired with the first control whose
 * rectangle contains the device's bounding-box centre. The pairs feed the mismatch, duplicate-link
 * and duplicate-numbering lists, and devices or controls left without a pair go through a
 * nearest-partner search that puts them in a warning group or reports them as orphans. All
 * findings go into one result object, which is returned even when an exception stops the analysis
 * partway.
 */
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Interface;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;


namespace RenteVo.ObjectManager
{
    public partial class Handling : IDisposable, IRengaPlugin, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Runs the whole analysis over one snapshot of the meshes taken at the start. The returned
        /// object is never null.
        /// </summary>
        public DeviceControlAnalysisResult AnalyzeDeviceControlNumbering()
        {
            logger.Info("Запущен анализ соответствия нумерации устройств и контролов");
            var result = new DeviceControlAnalysisResult();
            try
            {
                var allMeshes = import.GetMeshesWithParamById(null, true);
                // Only meshes of type "level" that carry an Elevation property become levels. The
                // elevation goes through float.Parse, so a value that is not a number in the
                // current culture throws and ends the analysis through the catch below.
                var levels = allMeshes
                    .Where(a => a.type == "level" && a.properties.Any(b => b.Name == "Elevation"))
                    .Select(a => new Velveren.Geometry.Level()
                    {
                        Id = a.id,
                        Name = a.name,
                        H = float.Parse(a.properties.First(p => p.Name == "Elevation").Value.ToString())
                    })
                    .ToList();
                // Collects every distinct value found under any of the group-property synonyms,
                // and each value defines one group to analyse.
                var sinon = sinonims.similary["grp"];
                var groupValues = allMeshes
                    .SelectMany(m => m.properties
                    .Where(p => sinon.Contains(p.Name))
                    .Select(p => p.Value))
                    .Distinct();
                var controlToDevices = new Dictionary<int, List<int>>();
                var pairs = new List<DeviceControlPair>();
                var pairedMeshIds = new HashSet<int>();
                var pairedDevicesMap = new HashSet<int>();
                foreach (var value in groupValues)
                {
                    // Null values are skipped because ToString below would throw on them.
                    if (value == null)
                        continue;
                    string groupName = value.ToString();
                    // Splits the group's meshes by elevation. A mesh is kept only when some level
                    // has exactly the same H, compared as floats with no tolerance, so meshes off
                    // every level drop out here. If two levels share one elevation, the mesh is
                    // projected once per level and appears twice in its bucket. Example: levels at
                    // 0 and 3000 with meshes at H 0, 0 and 1500 give a single bucket {0: two
                    // meshes}.
                    var devicesInGroup = allMeshes
                        .Where(m => m.HaveProperty(sinonims.similary["grp"], groupName))
                        .ToList()
                        .SelectMany(m => levels.Where(n => n.H == m.H).Select(n => new { Mesh = m, n.H }))
                        .GroupBy(x => x.H)
                        .ToDictionary(
                            g => g.Key,
                            g => g.Select(x => x.Mesh).ToList()
                        );
                    foreach (var grp in devicesInGroup)
                    {
                        // Controls match the first "elm" synonym in one of two ways: as a
                        // substring of the lowered type, with the synonym itself not lowered, or
                        // as an exact layer name. Devices match the first "dev" synonym exactly on
                        // category. Other entries in these synonym lists are not used here.
                        var controls = grp.Value.ToList().Where(m => m.type.ToLower().Contains(sinonims.similary["elm"][0]) || m.layerName == sinonims.similary["elm"][0]).ToList();
                        var devices = grp.Value.ToList().Where(m => m.category == sinonims.similary["dev"][0]).ToList();
                        // Every control and device seen in any bucket is remembered, paired or
                        // not: pairedMeshIds holds the control ids and pairedDevicesMap the device
                        // ids. The orphan checks below subtract the paired ones from these sets.
                        foreach (Mesh d in controls)
                        {
                            pairedMeshIds.Add(d.id);
                        }
                        foreach (Mesh x in devices)
                        {
                            pairedDevicesMap.Add(x.id);
                        }
                        var ids = controls.Select(c => c.id).Concat(devices.Select(o => o.id)).ToList();
                        {
                            // One geometry request serves the bucket's controls and devices. Its
                            // grids are assigned onto the mesh objects themselves, which are the
                            // same objects held in allMeshes.
                            var geometry = import.GetMeshGeometryByIds(ids);
                            void CopyGrid(IEnumerable<Mesh> list)
                            {
                                foreach (var d in geometry)
                                {
                                    // A geometry entry whose id is not in the given list is
                                    // ignored, which is why the same result can be copied into
                                    // both lists.
                                    var c = list.FirstOrDefault(m => m.id == d.id);
                                    if (c != null)
                                        c.grids = d.grids;
                                }
                            }
                            CopyGrid(controls);
                            CopyGrid(devices);
                        }
                        foreach (Mesh device in devices)
                        {
                            // A device without a computable centre is never paired here and is
                            // left to the orphan checks.
                            var devCenter = device.BoundingBoxCenter();
                            if (!devCenter.HasValue)
                                continue;
                            foreach (var c in controls)
                            {
                                if (!c.IsPointInRect(devCenter.Value))
                                    continue;
                                // One control may collect several devices, and a count above one
                                // is reported later as a duplicate link.
                                if (!controlToDevices.ContainsKey(c.id))
                                    controlToDevices[c.id] = new List<int>();
                                controlToDevices[c.id].Add(device.id);
                                pairs.Add(new DeviceControlPair
                                {
                                    DeviceId = device.id,
                                    DeviceName = device.name,
                                    DeviceAddr = GetMeshAddrForDisplay(device),
                                    ControlId = c.id,
                                    ControlName = c.name,
                                    ControlAddr = GetMeshAddrForDisplay(c),
                                    DeviceContype = GetMeshContype(device),
                                    DeviceCab = GetMeshInt(device, sinonims.similary["cab"]),
                                    DeviceLin = GetMeshInt(device, sinonims.similary["lin"]),
                                    DeviceDev = GetMeshInt(device, sinonims.similary["dev"]),
                                    ControlCab = GetMeshInt(c, sinonims.similary["cab"]),
                                    ControlLin = GetMeshInt(c, sinonims.similary["lin"]),
                                    ControlDev = GetMeshInt(c, sinonims.similary["dev"]),
                                });
                                // A device pairs only with the first containing control in list
                                // order, so overlapping controls add no extra pairs for the same
                                // device.
                                break;
                            }
                        }
                    }
                }
                result.TotalPairs = pairs.Count;
                result.Mismatches = pairs.Where(p => p.HasMismatch).ToList();
                // Device names come from allMeshes and fall back to the id. A control missing from
                // allMeshes is shown by its id with an empty address.
                result.DuplicateLinks = controlToDevices.Where(kv => kv.Value.Count > 1).Select(kv =>
                {
                    var c = allMeshes.FirstOrDefault(x => x.id == kv.Key);
                    var devNames = allMeshes.Where(d => kv.Value.Contains(d.id)).Select(d => d.name ?? d.id.ToString()).ToList();
                    return new DuplicateLinkEntry
                    {
                        ControlName = c?.name ?? kv.Key.ToString(),
                        ControlAddr = c != null ? GetMeshAddrForDisplay(c) : "",
                        Devices = devNames
                    };
                }).ToList();
                // Only pairs whose device has all three numbers are checked, and a missing contype
                // counts as empty. Example: two devices with empty contype, cab 1, lin 2 and dev 5
                // form one entry listing both, while a device numbered 1/2/6 stays out.
                foreach (var group in pairs.Where(p => p.DeviceCab.HasValue && p.DeviceLin.HasValue && p.DeviceDev.HasValue).GroupBy(p => (p.DeviceContype ?? "", p.DeviceCab!.Value, p.DeviceLin!.Value, p.DeviceDev!.Value)).Where(g => g.Count() > 1))
                {
                    result.DuplicateNumbering.Add(new DuplicateNumberingEntry
                    {
                        Contype = group.Key.Item1,
                        Cab = group.Key.Item2,
                        Lin = group.Key.Item3,
                        Dev = group.Key.Item4,
                        DeviceIds = group.Select(p => p.DeviceId).ToList(),
                        DeviceNames = group.Select(p => p.DeviceName).ToList(),
                        DeviceAddrs = group.Select(p => p.DeviceAddr).ToList()
                    });
                }
                // Warning groups are keyed by GetGeomNumericGroupKey of the unpaired mesh, so
                // unpaired meshes that share a key are gathered into one entry together with all
                // their partners.
                var geomNumGroupDevices = new Dictionary<string, (HashSet<int> DevIds, HashSet<int> CtlIds)>();
                var geomNumGroupControls = new Dictionary<string, (HashSet<int> DevIds, HashSet<int> CtlIds)>();
                // Holds both the unpaired mesh and the partner found for it, so neither is
                // processed again. Devices are handled first, so a control already taken as a
                // device's partner is not reported again on the control side.
                var inGeomNumGroups = new HashSet<int>();

                var pairedDeviceIds = pairs.Select(p => p.DeviceId).ToHashSet();

                // Devices seen in a bucket but absent from every pair. Ascending id order makes
                // the grouping and the orphan list deterministic.
                foreach (var id in pairedDevicesMap.Where(i => !pairedDeviceIds.Contains(i)).OrderBy(i => i))
                {
                    if (inGeomNumGroups.Contains(id))
                        continue;
                    var mesh = allMeshes.FirstOrDefault(x => x.id == id);
                    var paired = FindNearestPartnerWithinGridCheckDistance(id, isDeviceSide: true);
                    if (paired is int pairedId)
                    {
                        string key = GetGeomNumericGroupKey(mesh, id);
                        // set is a copy of the tuple, but its two fields point to the HashSets
                        // stored in the dictionary, so the Add calls below update the stored
                        // group.
                        if (!geomNumGroupDevices.TryGetValue(key, out var set))
                        {
                            set = (new HashSet<int>(), new HashSet<int>());
                            geomNumGroupDevices[key] = set;
                        }
                        set.DevIds.Add(id);
                        set.CtlIds.Add(pairedId);
                        inGeomNumGroups.Add(id);
                        inGeomNumGroups.Add(pairedId);
                        continue;
                    }
                    // A device with no partner within the search distance is reported as an
                    // orphan.
                    result.OrphanDevices.Add(new OrphanMeshEntry { MeshId = id, Name = mesh?.name ?? id.ToString(), Addr = mesh != null ? GetMeshAddrForDisplay(mesh) : "" });
                }
                // Controls seen in a bucket that no device was paired with.
                foreach (var id in pairedMeshIds.Where(i => !controlToDevices.ContainsKey(i)).OrderBy(i => i))
                {
                    if (inGeomNumGroups.Contains(id))
                        continue;
                    var mesh = allMeshes.FirstOrDefault(x => x.id == id);
                    var partnerId = FindNearestPartnerWithinGridCheckDistance(id, isDeviceSide: false);
                    if (partnerId is int pairedDevId)
                    {
                        string key = GetGeomNumericGroupKey(mesh, id);
                        if (!geomNumGroupControls.TryGetValue(key, out var set))
                        {
                            set = (new HashSet<int>(), new HashSet<int>());
                            geomNumGroupControls[key] = set;
                        }
                        set.CtlIds.Add(id);
                        set.DevIds.Add(pairedDevId);
                        inGeomNumGroups.Add(id);
                        inGeomNumGroups.Add(pairedDevId);
                        continue;
                    }
                    result.OrphanControls.Add(new OrphanMeshEntry { MeshId = id, Name = mesh?.name ?? id.ToString(), Addr = mesh != null ? GetMeshAddrForDisplay(mesh) : "" });
                }

                // Groups are emitted in key order. The lowest device id is the representative
                // whose contype and numbers label the group, with empty or 0 when the mesh or a
                // value is missing. devOrdered is never empty because each group is created
                // together with its first device.
                foreach (var kv in geomNumGroupDevices.OrderBy(x => x.Key))
                {
                    var devOrdered = kv.Value.DevIds.OrderBy(i => i).ToList();
                    var ctlOrdered = kv.Value.CtlIds.OrderBy(i => i).ToList();
                    var rep = allMeshes.FirstOrDefault(x => x.id == devOrdered[0]);
                    // The label tells whether any partner is a control mesh.
                    var pairLabel = ctlOrdered.Any(id => allMeshes.Any(m => m.id == id && m.IsControlMesh())) ? "Устройство и контрол" : "Устройство DALI";
                    result.OrphanDeviceGeomNumericWarningGroups.Add(new GeomNumericWarningGroup
                    {
                        SideLabel = pairLabel,
                        Contype = rep != null ? GetMeshContype(rep) ?? "" : "",
                        Cab = rep != null ? GetMeshInt(rep, sinonims.similary["cab"]) ?? 0 : 0,
                        Lin = rep != null ? GetMeshInt(rep, sinonims.similary["lin"]) ?? 0 : 0,
                        Dev = rep != null ? GetMeshInt(rep, sinonims.similary["dev"]) ?? 0 : 0,
                        MeshIds = devOrdered,
                        MeshAddrs = devOrdered.Select(GetMeshAddrById).ToList(),
                        MeshNames = devOrdered.Select(GetMeshNameById).ToList(),
                        PairedMeshIds = ctlOrdered,
                        PairedAddrs = ctlOrdered.Select(GetMeshAddrById).ToList(),
                        PairedNames = ctlOrdered.Select(GetMeshNameById).ToList()
                    });
                }
                // Mirrors the device groups with the roles swapped: the lowest control id
                // represents the group, and the label depends on whether any partner has the
                // device category.
                foreach (var kv in geomNumGroupControls.OrderBy(x => x.Key))
                {
                    var ctlOrdered = kv.Value.CtlIds.OrderBy(i => i).ToList();
                    var devOrdered = kv.Value.DevIds.OrderBy(i => i).ToList();
                    var rep = allMeshes.FirstOrDefault(x => x.id == ctlOrdered[0]);
                    var pairLabel = devOrdered.Any(id => allMeshes.Any(m => m.id == id && m.category == sinonims.similary["dev"][0])) ? "Контрол и устройство" : "Контрол";
                    result.OrphanControlGeomNumericWarningGroups.Add(new GeomNumericWarningGroup
                    {
                        SideLabel = pairLabel,
                        Contype = rep != null ? GetMeshContype(rep) ?? "" : "",
                        Cab = rep != null ? GetMeshInt(rep, sinonims.similary["cab"]) ?? 0 : 0,
                        Lin = rep != null ? GetMeshInt(rep, sinonims.similary["lin"]) ?? 0 : 0,
                        Dev = rep != null ? GetMeshInt(rep, sinonims.similary["dev"]) ?? 0 : 0,
                        MeshIds = ctlOrdered,
                        MeshAddrs = ctlOrdered.Select(GetMeshAddrById).ToList(),
                        MeshNames = ctlOrdered.Select(GetMeshNameById).ToList(),
                        PairedMeshIds = devOrdered,
                        PairedAddrs = devOrdered.Select(GetMeshAddrById).ToList(),
                        PairedNames = devOrdered.Select(GetMeshNameById).ToList()
                    });
                }
                logger.Info($"Анализ завершён: пар={result.TotalPairs}, несоответствий={result.Mismatches.Count}, дубл. связей={result.DuplicateLinks.Count}, дубл. нумерации={result.DuplicateNumbering.Count}, устр. без пары (ошибка)={result.OrphanDevices.Count}, контр. без пары (ошибка)={result.OrphanControls.Count}, предупр. геом.+номер: групп устр.={result.OrphanDeviceGeomNumericWarningGroups.Count} (мешей {result.OrphanDeviceGeomNumericWarningGroups.Sum(g => g.MeshIds.Count)}), групп контр.={result.OrphanControlGeomNumericWarningGroups.Count} (мешей {result.OrphanControlGeomNumericWarningGroups.Sum(g => g.MeshIds.Count)})");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller gets whatever had been filled
                // in before the failure.
                logger.Error(ex, "Ошибка анализа соответствия нумерации");
            }
            return result;
        }
    }
}
