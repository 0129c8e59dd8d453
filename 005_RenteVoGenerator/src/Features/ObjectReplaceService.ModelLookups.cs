/*
 * Lookup helpers for the object-replace feature map Renga object types and system categories to
 * labels and style groups, read an object's style id, and find the host an object is placed on.
 * Style-id and host-id reads each try a chain of access routes: typed parameter, late-bound
 * property, named interface, then reflection. Each route swallows its own failures and falls
 * through to the next, and 0 means "not found" throughout. Host resolution tries the parent
 * unique-id parameter, then the object's own host id, then a scan of beams and finally of floors,
 * walls and columns for a dependent-id list that contains the object. Add and AddFromCollection
 * put deduplicated anonymous rows into scan structs passed by ref.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Renga;
using RenteVo.Generator.Infrastructure;
using Clipper2Lib;
using NLog;

namespace RenteVo.Generator.Features;

/// <summary>
/// Business logic for bulk-replacing placed engineering family symbols.
/// </summary>
internal static partial class ObjectReplaceService
{
    /// <summary>
    /// Host resolution logs at Info which route succeeded, so the chosen route can be traced per
    /// object.
    /// </summary>
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// ReadHostObjectId reads this parameter to get the host's unique id as a string.
    /// </summary>
    private static readonly Guid ParentObjectUniqueIdGuid = new Guid("0d915b9f-2c28-4c3a-9d9f-4055fb7de95a");

    /// <summary>
    /// Any number outside 2–19, such as 0 or 25, falls through to "electrical".
    /// </summary>
    private static string LineStyleGroup(int category)
    {
        // Direct SystemCategory values from Renga: 2-13 pipe, 14-19 duct.
        if (category >= 14 && category <= 19)
            return "duct";
        if (category >= 2 && category <= 13)
            return "pipe";
        return "electrical";
    }

    /// <summary>
    /// Only plumbing fixtures and mechanical equipment get a non-electrical group; every other
    /// type, including unknown ones, counts as electrical.
    /// </summary>
    private static string LineStyleGroupForObjectType(Guid objectType)
    {
        if (objectType == EntityTypes.PlumbingFixture)
            return "pipe";
        if (objectType == EntityTypes.MechanicalEquipment)
            return "duct";
        return "electrical";
    }

    /// <summary>
    /// For types outside the six listed it returns false, with label null and hosted false. Only
    /// lighting fixtures and wiring accessories are marked hosted.
    /// </summary>
    private static bool TryGetTypeMeta(Guid objectType, out string label, out bool hosted)
    {
        hosted = false;
        label = null;

        if (objectType == EntityTypes.LightingFixture)
        {
            label = "Светильник";
            hosted = true;
            return true;
        }

        if (objectType == EntityTypes.WiringAccessory)
        {
            label = "Электроустановочное изделие";
            hosted = true;
            return true;
        }

        if (objectType == EntityTypes.Equipment)
        {
            label = "Оборудование";
            return true;
        }

        if (objectType == EntityTypes.PlumbingFixture)
        {
            label = "Сантехника";
            return true;
        }

        if (objectType == EntityTypes.ElectricDistributionBoard)
        {
            label = "Щит";
            return true;
        }

        if (objectType == EntityTypes.MechanicalEquipment)
        {
            label = "Мех. оборудование";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the type is known and its mapped parameter id is not Guid.Empty, so
    /// an empty mapping counts as unsupported.
    /// </summary>
    private static bool TryGetStyleParameterId(Guid objectType, out Guid paramId)
    {
        paramId = Guid.Empty;

        if (objectType == EntityTypes.LightingFixture)
            paramId = Parameters.LightingFixtureStyleId;
        else if (objectType == EntityTypes.WiringAccessory)
            paramId = Parameters.WiringAccessoryStyleId;
        else if (objectType == EntityTypes.Equipment)
            paramId = Parameters.EquipmentStyleId;
        else if (objectType == EntityTypes.PlumbingFixture)
            paramId = Parameters.PlumbingFixtureStyleId;
        else if (objectType == EntityTypes.ElectricDistributionBoard)
            paramId = Parameters.DistributionBoardStyleId;
        else if (objectType == EntityTypes.MechanicalEquipment)
            paramId = Parameters.MechanicalEquipmentStyleId;
        else
            return false;

        return paramId != Guid.Empty;
    }

    /// <summary>
    /// Returns the first positive style id found, or 0 for a null object or when every route fails.
    /// Non-positive values from any route are ignored so the next route gets a chance.
    /// </summary>
    private static int ReadStyleId(IModelObject modelObj)
    {
        if (modelObj == null)
            return 0;

        if (TryGetStyleParameterId(modelObj.ObjectType, out var familyParameterId))
        {
            var id = RengaPropertyHelper.TryGetStyleId(modelObj, familyParameterId);
            if (id.HasValue && id.Value > 0)
                return id.Value;
        }

        // Dynamic binding reaches a StyleId member even though IModelObject does not declare one;
        // any binding or call failure drops through to reflection.
        try
        {
            int id = ((dynamic)modelObj).StyleId;
            if (id > 0)
                return id;
        }
        catch
        {
            // ignored
        }

        try
        {
            var value = modelObj.GetType().InvokeMember(
                "StyleId",
                BindingFlags.GetProperty,
                null,
                modelObj,
                null);

            // Only a boxed int counts, so a StyleId of any other type is ignored.
            if (value is int parsed && parsed > 0)
                return parsed;
        }
        catch
        {
            // ignored
        }

        return 0;
    }

    /// <summary>
    /// Resolution order is parent unique-id parameter, then the object's own host id, then a
    /// reverse search over all objects; the first positive id wins, otherwise 0.
    /// </summary>
    private static int ReadHostObjectId(IModel model, IModelObjectCollection objects, IModelObject modelObject)
    {
        if (modelObject == null)
            return 0;

        try
        {
            var parameters = modelObject.GetParameters();
            var parameter = parameters?.Get(ParentObjectUniqueIdGuid);
            var uniqueId = RengaPropertyHelper.TryGetParameterAsString(parameter);
            // ResolveModelIdFromUniqueId returns 0 for a null or blank unique id, so objects
            // without the parameter fall straight through to the next route.
            var resolved = ResolveModelIdFromUniqueId(model, uniqueId);
            if (resolved > 0)
            {
                Logger.Info("Object replace host id={0} method=ParentObjectUniqueId host={1}", modelObject.Id, resolved);
                return resolved;
            }

            // A non-blank unique id that resolves to nothing is logged as a warning, unlike a
            // missing one.
            if (!string.IsNullOrWhiteSpace(uniqueId))
                Logger.Warn("Object replace host uniqueId unresolved id={0} uniqueId='{1}'", modelObject.Id, uniqueId);
        }
        catch (Exception ex)
        {
            // Exceptions while reading parameters are logged only at Debug, and resolution
            // continues with the next route.
            Logger.Debug(ex, "Object replace ParentObjectUniqueId id={0}", modelObject.Id);
        }

        var hostedHost = ReadHostedInterfaceHostId(modelObject);
        if (hostedHost > 0)
        {
            Logger.Info("Object replace host id={0} method=HostObjectId host={1}", modelObject.Id, hostedHost);
            return hostedHost;
        }

        var reverseHost = FindHostByDependentIds(objects, modelObject.Id);
        if (reverseHost > 0)
        {
            Logger.Info("Object replace host id={0} method=IHostObject.GetDependentObjectIds host={1}", modelObject.Id, reverseHost);
            return reverseHost;
        }

        return 0;
    }

    /// <summary>
    /// Tries HostObjectId on the object itself, then on its IHostedObject interface, then via
    /// reflection; the first positive value wins, otherwise 0.
    /// </summary>
    private static int ReadHostedInterfaceHostId(IModelObject modelObject)
    {
        try
        {
            int hostById = ((dynamic)modelObject).HostObjectId;
            if (hostById > 0)
                return hostById;
        }
        catch
        {
            // ignored
        }

        try
        {
            var hosted = modelObject.GetInterfaceByName("IHostedObject");
            if (hosted != null)
            {
                int hostById = ((dynamic)hosted).HostObjectId;
                if (hostById > 0)
                    return hostById;
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            var value = modelObject.GetType().InvokeMember(
                "HostObjectId",
                BindingFlags.GetProperty,
                null,
                modelObject,
                null);
            if (value is int hostById && hostById > 0)
                return hostById;
        }
        catch
        {
            // ignored
        }

        return 0;
    }

    /// <summary>
    /// The id is tried in several spellings, with and without braces and in upper case, stopping at
    /// the first positive result. Example: " {ab-12} " trims to "{ab-12}" with bare "ab-12", giving
    /// "{ab-12}", "ab-12", "{ab-12}", "AB-12", "{AB-12}".
    /// </summary>
    private static int ResolveModelIdFromUniqueId(IModel model, string uniqueId)
    {
        if (model == null || string.IsNullOrWhiteSpace(uniqueId))
            return 0;

        var trimmed = uniqueId.Trim();
        var bare = trimmed.Trim('{', '}');
        var candidates = new[]
        {
            trimmed,
            bare,
            "{" + bare + "}",
            bare.ToUpperInvariant(),
            "{" + bare.ToUpperInvariant() + "}"
        };

        // Candidates can repeat, as the first and third do in the example above; a repeat only
        // costs an extra lookup, and a throwing lookup just moves on.
        for (var i = 0; i < candidates.Length; i++)
        {
            try
            {
                var id = model.GetIdFromUniqueIdS(candidates[i]);
                if (id > 0)
                    return id;
            }
            catch
            {
                // ignored
            }
        }

        return 0;
    }

    /// <summary>
    /// Beams are searched first, so a beam that lists the object wins over a floor, wall or column
    /// that also lists it.
    /// </summary>
    private static int FindHostByDependentIds(IModelObjectCollection objects, int objectId)
    {
        if (objects == null || objectId <= 0)
            return 0;

        var hostByBeam = FindHostByDependentIds(objects, objectId, preferBeam: true);
        if (hostByBeam > 0)
            return hostByBeam;

        return FindHostByDependentIds(objects, objectId, preferBeam: false);
    }

    /// <summary>
    /// Linear scan of the whole collection that calls GetDependentObjectIds on each eligible
    /// candidate, so cost grows with model size. In the beam pass only beams qualify; in the other
    /// pass only floors, walls and columns.
    /// </summary>
    private static int FindHostByDependentIds(IModelObjectCollection objects, int objectId, bool preferBeam)
    {
        for (var i = 0; i < objects.Count; i++)
        {
            IModelObject hostCandidate;
            try
            {
                hostCandidate = objects.GetByIndex(i);
            }
            catch
            {
                continue;
            }

            if (hostCandidate == null)
                continue;

            var objectType = hostCandidate.ObjectType;
            var isBeam = objectType == EntityTypes.Beam;
            if (preferBeam && !isBeam)
                continue;
            if (!preferBeam && objectType != EntityTypes.Floor && objectType != EntityTypes.Wall && objectType != EntityTypes.Column)
                continue;

            // When the direct cast yields null, the named interface lookup is tried before the
            // candidate is skipped.
            var hostObject = hostCandidate as IHostObject;
            if (hostObject == null)
            {
                try
                {
                    hostObject = hostCandidate.GetInterfaceByName("IHostObject") as IHostObject;
                }
                catch
                {
                    // ignored
                }
            }

            if (hostObject == null)
                continue;

            object raw;
            try
            {
                raw = hostObject.GetDependentObjectIds();
            }
            catch
            {
                continue;
            }

            // The first match in collection order is returned, even if a later candidate also
            // lists the object.
            if (ContainsObjectId(raw, objectId))
                return hostCandidate.Id;
        }

        return 0;
    }

    /// <summary>
    /// Accepts a typed int[] or any other Array, such as object[] of boxed ints; items that are not
    /// int are skipped.
    /// </summary>
    private static bool ContainsObjectId(object rawIds, int objectId)
    {
        if (rawIds is int[] directIds)
        {
            for (var i = 0; i < directIds.Length; i++)
            {
                if (directIds[i] == objectId)
                    return true;
            }
            return false;
        }

        if (rawIds is Array arrayIds)
        {
            foreach (var item in arrayIds)
            {
                if (item is int id && id == objectId)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Appends one system style row unless the id is non-positive or already present; a blank name
    /// is replaced by a generated one containing the id.
    /// </summary>
    private static void Add(int id, string name, SystemCategory category, ref SystemScan scan)
    {
        // Non-positive ids return before touching seen; a repeated id fails seen.Add and is
        // skipped.
        if (id <= 0 || !scan.seen.Add(id))
            return;

        // The category is stored both as its int value and as a localized label from
        // FormatCategory.
        scan.result.Add(new
        {
            id,
            name = string.IsNullOrWhiteSpace(name) ? $"Стиль системы {id}" : name,
            category = (int)category,
            categoryLabel = FormatCategory(category)
        });
    }

    /// <summary>
    /// Adds styles from a late-bound collection only when the group is in scan.groups. A failure on
    /// one item skips just that item, but a failure reading Count abandons the whole collection.
    /// </summary>
    private static void AddFromCollection(object collection, string group, ref StyleScan scan)
    {
        if (collection == null || !scan.groups.Contains(group))
            return;

        try
        {
            int count = ((dynamic)collection).Count;
            for (var i = 0; i < count; i++)
            {
                try
                {
                    var style = ((dynamic)collection).GetByIndex(i);
                    if (style == null)
                        continue;

                    int id = ((dynamic)style).Id;
                    if (id <= 0)
                        continue;

                    // The duplicate check searches all existing rows by their dynamic id, so it
                    // also catches ids added earlier from other collections or groups.
                    if (scan.result.Exists(o => (int)((dynamic)o).id == id))
                        continue;

                    // A null style name becomes "Стиль " plus the id, while an empty but non-null
                    // name is kept as is.
                    string name = ((dynamic)style).Name ?? "Стиль " + id;
                    scan.result.Add(new { id, name, group });
                }
                catch { }
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Unlisted values fall back to the enum's ToString, which yields the bare number for values
    /// outside the enum.
    /// </summary>
    private static string FormatCategory(SystemCategory category)
    {
        switch (category)
        {
            case SystemCategory.ColdWaterPotable:
                return "Холодное водоснабжение (бытовое)";
            case SystemCategory.HotWaterPotable:
                return "Горячее водоснабжение (бытовое)";
            case SystemCategory.SanitarySewage:
                return "Канализация (бытовая)";
            case SystemCategory.GasSupply:
                return "Газоснабжение (бытовое)";
            case SystemCategory.WetFirePipingSprinkler:
                return "Водяное пожаротушение";
            case SystemCategory.HeatingHotWater:
                return "Водяное отопление";
            case SystemCategory.GasFirePiping:
                return "Газовое пожаротушение";
            case SystemCategory.StormSewer:
                return "Ливневая канализация";
            case SystemCategory.ColdWaterNonPotable:
                return "Холодное водоснабжение (промышленное)";
            case SystemCategory.HotWaterNonPotable:
                return "Горячее водоснабжение (промышленное)";
            case SystemCategory.IndustrialWastewater:
                return "Канализация (промышленная)";
            case SystemCategory.OtherPiping:
                return "Прочая трубопроводная система";
            case SystemCategory.Ventilation:
                return "Вентиляция";
            case SystemCategory.Exhaust:
                return "Вытяжка";
            case SystemCategory.Supply:
                return "Подпор";
            case SystemCategory.Smoke:
                return "Дымоудаление";
            case SystemCategory.Vacuum:
                return "Вакуум";
            case SystemCategory.OtherVentilation:
                return "Прочая система воздуховодов";
            case SystemCategory.LightingCircuit:
                return "Осветительная цепь";
            case SystemCategory.PowerCircuit:
                return "Силовая цепь";
            case SystemCategory.OtherElectical:
                return "Прочая электрическая система";
            default:
                return category.ToString();
        }
    }
}
