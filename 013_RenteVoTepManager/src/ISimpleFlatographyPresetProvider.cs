/*
 * Declares the operations for managing presets by string id: list, find, create, update, delete,
 * export and import. Add and Update take settings plus optional JSON property definitions. Presets
 * are exported and imported as JSON strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Provides access to, and manages the lifecycle of, <see cref="SimpleFlatographyPreset"/> records.
    /// </summary>
    internal interface ISimpleFlatographyPresetProvider
    {
        IReadOnlyList<SimpleFlatographyPreset> GetAll();
        SimpleFlatographyPreset GetById(string presetId);

        SimpleFlatographyPreset Add(string name, SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions = null);

        SimpleFlatographyPreset Update(string presetId, string name, SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions = null);

        bool Delete(string presetId);
        string ExportPreset(string presetId);
        SimpleFlatographyPreset ImportPreset(string json);
    }
}
