/*
 * Static lookup from entity type GUIDs to the names of their category and style collections, a
 * display name and a model object type. A static constructor fills six fixed entries once. Find
 * looks up by GUID, FindByModelObjectType scans the values by type text, and both return null when
 * nothing matches.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Warehouse.Rst
{
    public static class RstEntityTypeMap
    {
        /// <summary>
        /// Four strings set at construction through init accessors. Lookups return the stored
        /// instance itself, so every caller shares the same object.
        /// </summary>
        public sealed class EntityTypeEntry
        {
            public string CategoryCollectionName { get; init; }
            public string StyleCollectionName { get; init; }
            public string DisplayName { get; init; }
            public string ModelObjectType { get; init; }
        }

        /// <summary>
        /// Written only in the static constructor and only read afterwards, so the dictionary never
        /// changes once the type is initialised.
        /// </summary>
        private static readonly Dictionary<Guid, EntityTypeEntry> _map;

        /// <summary>
        /// An unknown GUID gives null, since TryGetValue leaves entry at its default.
        /// </summary>
        public static EntityTypeEntry Find(Guid entityTypeId)
        {
            _map.TryGetValue(entityTypeId, out var entry);
            return entry;
        }

        /// <summary>
        /// Linear scan with a case-insensitive comparison, so "Equipment" and "equipment" find the
        /// same entry. Null or blank input returns null at once. The six stored model object types
        /// are all distinct, so at most one entry can match.
        /// </summary>
        public static EntityTypeEntry FindByModelObjectType(string modelObjectType)
        {
            if (string.IsNullOrWhiteSpace(modelObjectType))
            {
                return null;
            }

            foreach (var entry in _map.Values)
            {
                if (string.Equals(entry.ModelObjectType, modelObjectType, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        static RstEntityTypeMap()
        {
            _map = new Dictionary<Guid, EntityTypeEntry>();
            _map[Guid.Parse("c59fd4c5-4050-47a0-b11a-f52c4799470c")] = new EntityTypeEntry
            {
                CategoryCollectionName = "LightingFixtureCategories",
                StyleCollectionName = "LightingFixtureStyles",
                DisplayName = "LightingFixture",
                ModelObjectType = "lighting fixture"
            };
            _map[Guid.Parse("4cd3bc4c-14da-43ca-bbc5-d7679566b8dd")] = new EntityTypeEntry
            {
                CategoryCollectionName = "EquipmentCategories",
                StyleCollectionName = "EquipmentStyles",
                DisplayName = "Equipment",
                ModelObjectType = "equipment"
            };
            _map[Guid.Parse("10bc8911-5931-471a-9c0e-74ad36a7ee8a")] = new EntityTypeEntry
            {
                CategoryCollectionName = "PlumbingFixtureCategories",
                StyleCollectionName = "PlumbingFixtureStyles",
                DisplayName = "PlumbingFixture",
                ModelObjectType = "plumbing fixture"
            };
            _map[Guid.Parse("2c07d135-8343-418d-a1c2-ea074d98db31")] = new EntityTypeEntry
            {
                CategoryCollectionName = "WiringAccessoryCategories",
                StyleCollectionName = "WiringAccessoryStyles",
                DisplayName = "ElectricalFixture",
                ModelObjectType = "wiring accessory"
            };
            _map[Guid.Parse("d547f002-4a74-41bf-b1f0-ed8f5846098f")] = new EntityTypeEntry
            {
                CategoryCollectionName = "ElectricDistributionBoardCategories",
                StyleCollectionName = "ElectricDistributionBoardStyles",
                DisplayName = "ElectricDistributionBoard",
                ModelObjectType = "electric distribution board"
            };
            _map[Guid.Parse("d7e202ce-791c-4123-adbe-5f6357bf85e6")] = new EntityTypeEntry
            {
                CategoryCollectionName = "MechanicalEquipmentCategories",
                StyleCollectionName = "MechanicalEquipmentStyles",
                DisplayName = "MechanicalEquipment",
                ModelObjectType = "mechanical equipment"
            };
        }
    }
}
