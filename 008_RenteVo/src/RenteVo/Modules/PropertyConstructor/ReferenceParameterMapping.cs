/*
 * Maps fixed parameter GUIDs to a pair of collection name and entity type, so that a parameter
 * whose value refers to another object can be resolved to the collection holding its targets. The
 * table is built once, on first use of the class. Every lookup matches the GUID exactly. The
 * getters share one pattern: a single TryGetValue that returns the pair or one part of it, or null
 * for an unknown GUID instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Статический класс для маппинга GUID параметров → коллекция AecDoc
    /// </summary>
    public static class ReferenceParameterMapping
    {
        /// <summary>
        /// Маппинг: GUID параметра → (CollectionName, EntityType)
        /// CollectionName - имя коллекции
        /// EntityType - тип сущности
        /// </summary>
        public static readonly Dictionary<Guid, (string CollectionName, string EntityType)> ParameterToCollection = new()
        {
            // ===== Архитектура =====
            { new Guid("dd5ce6b5-5cec-4782-bfd6-04492230bce0"), ("DoorStyles", "DoorStyle") },
            { new Guid("cb4882f5-ba8b-4690-8bf0-0e48b52561ae"), ("WindowStyles", "WindowStyle") },
            { new Guid("a7ec11d7-1e94-47fe-a45b-63907f13e4bc"), ("BeamStyles", "BeamStyle") },
            { new Guid("19bcc807-6ec4-46d7-b9c7-b4f24b0c65b8"), ("ColumnStyles", "ColumnStyle") },
            { new Guid("701717d2-0a0e-466c-9521-abc20f7a3101"), ("PlateStyles", "PlateStyle") },

            // ===== Инженерное оборудование =====
            { new Guid("a1c5b3e9-3f6c-487a-9dce-5d46a6d15650"), ("PipeStyles", "PipeStyle") },
            { new Guid("3801dadb-62aa-4c7d-81a5-9e326973f3f0"), ("DuctStyles", "DuctStyle") },
            { new Guid("6192511a-c024-430c-9bb1-3998f1bff1a1"), ("PipeAccessoryStyles", "PipeAccessoryStyle") },
            { new Guid("d594d391-8538-48a2-acac-ac0814dddc1b"), ("PipeFittingStyles", "PipeFittingStyle") },
            { new Guid("398ee259-61a2-4a3f-b9ac-c4cde46c86ff"), ("DuctAccessoryStyles", "DuctAccessoryStyle") },
            { new Guid("ee6ed99b-c5bb-435a-bc6d-c5cc2bdcffab"), ("DuctFittingStyles", "DuctFittingStyle") },
            { new Guid("77527586-ce0b-40a0-af54-bfa1e3fac812"), ("EquipmentStyles", "EquipmentStyle") },
            { new Guid("001480ae-c561-4ee4-bc20-caef5eda1936"), ("MechanicalEquipmentStyles", "MechanicalEquipmentStyle") },
            { new Guid("2bdc59eb-f7c5-4b1e-b5bc-47074e5d4ab2"), ("PlumbingFixtureStyles", "PlumbingFixtureStyle") },
            { new Guid("3772a612-ccda-4ea0-aeb7-318c9265bf5d"), ("LightingFixtureStyles", "LightingFixtureStyle") },
            { new Guid("acd2f29b-f0c3-49c8-bde6-c623b979d0be"), ("WiringAccessoryStyles", "WiringAccessoryStyle") },
            { new Guid("ba0b28ec-425c-4a93-b4f5-9360ca4b5c50"), ("ElectricDistributionBoardStyles", "ElectricDistributionBoardStyle") },
            { new Guid("5560fb09-ae5b-4880-981a-1b78a4cefe82"), ("ElectricalConductorStyles", "ElectricalConductorStyle") },
            { new Guid("ef1c119d-5ec0-417e-9376-7475f155f018"), ("SystemStyles", "SystemStyle") },
            { new Guid("ee4722a7-69c8-4e24-9824-8129a86d5453"), ("ElectricalCircuitLineStyles", "ElectricalCircuitLineStyle") },

            // ===== Армирование =====
            { new Guid("3b962fce-2ad8-4c53-a077-c84439463ffd"), ("ElementStyles", "ElementStyle") },
            { new Guid("fac47cef-2ef9-42ba-90ae-0af17651ad93"), ("HoleStyles", "HoleStyle") },
            { new Guid("ac288f7a-24d6-4283-b6fa-43357234cb28"), ("RebarStyles", "RebarStyle") },
            { new Guid("8f747ef8-457b-43e7-bc03-afbddcb5a40f"), ("ReinforcementStyles", "ReinforcementStyle") },
            { new Guid("8f14deca-fe3c-4393-a2cc-8564bedbbe48"), ("ReinforcementGrades", "ReinforcementGrade") },

            // ===== Общие =====
            { new Guid("6bfc8884-80d5-4aae-a86c-f2e5ae81a888"), ("Profiles", "Profile") },
            { new Guid("5930eba0-bae6-4d75-9df5-ab3c1daac783"), ("LayoutStyles", "LayoutStyle") },
            { new Guid("7b547fdf-fdc8-4f1c-adb2-94ba8ec80657"), ("PageFormatStyles", "PageFormatStyle") },
            { new Guid("f13477e9-8b8a-4caf-880a-a53f6424f93c"), ("Assemblies", "Assembly") },
            { new Guid("d5c738c4-7ffa-46cc-a440-52ba62de6ae0"), ("Materials", "Material") },
            { new Guid("2cbc4964-61a0-4553-8103-36e2dd2ab31c"), ("LayeredMaterials", "LayeredMaterial") },
            { new Guid("4f89a40e-90fe-4213-8922-40ab870c1d50"), ("Materials", "Material") },

            { new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411"), ("Levels", "Level") },
        };

        /// <summary>
        /// Проверить, является ли параметр справочным
        /// </summary>
        public static bool IsReferenceParameter(Guid parameterId)
        {
            // Returns true exactly when the GUID is a key of the table, so for any GUID it agrees
            // with the getters below returning non-null. Keys are unique because the collection
            // initializer adds each entry with Add, which throws on a repeated GUID; that
            // exception would surface as a type initialization failure on first use of this class.
            return ParameterToCollection.ContainsKey(parameterId);
        }

        /// <summary>
        /// Проверить, является ли параметр ссылкой на уровень
        /// </summary>
        public static bool IsLevelReference(Guid parameterId)
        {
            // Compares against the same literal GUID that keys the Levels entry, so a level
            // reference is also a reference parameter and resolves to Levels and Level; the Guid
            // is parsed anew on every call.
            return parameterId == new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411");
        }

        /// <summary>
        /// Получить информацию о коллекции для параметра
        /// </summary>
        public static (string CollectionName, string EntityType)? GetCollectionInfo(Guid parameterId)
        {
            // Guid equality is by value, so a Guid parsed elsewhere from the same text finds the
            // same entry.
            if (ParameterToCollection.TryGetValue(parameterId, out var info))
            {
                return info;
            }
            // Null (an empty nullable tuple) lets the caller tell an unknown parameter from a
            // known one without a second lookup.
            return null;
        }

        /// <summary>
        /// Получить имя коллекции AecDoc для параметра
        /// </summary>
        public static string? GetCollectionName(Guid parameterId)
        {
            // Two different GUIDs map to the same pair, Materials and Material, so this returns
            // "Materials" for either, and a collection name cannot be mapped back to one GUID.
            if (ParameterToCollection.TryGetValue(parameterId, out var info))
            {
                return info.CollectionName;
            }
            // Null here only means the GUID is not in the table, because every entry has a
            // non-empty name.
            return null;
        }

        /// <summary>
        /// Получить тип сущности AecDoc для параметра
        /// </summary>
        public static string? GetEntityType(Guid parameterId)
        {
            if (ParameterToCollection.TryGetValue(parameterId, out var info))
            {
                // Each entity type in the table is the singular of its collection name, for
                // example PipeStyles gives PipeStyle and Assemblies gives Assembly.
                return info.EntityType;
            }
            // Same null result as GetCollectionName for the same unknown GUIDs.
            return null;
        }
    }
}
