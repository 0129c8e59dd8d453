/*
 * Holds the generator settings as a tree of plain classes. Config keys per-form settings by string
 * in Forms and groups everything else under Parameters, which splits into controls, navigations,
 * engineering, misc and mode sections. The JsonProperty attribute shows the tree is read with
 * Newtonsoft.Json. Under its default handling, a key absent from the JSON leaves the property at
 * its initializer value, so the defaults written here are what the generator gets when a setting
 * is omitted. Nested sections have no initializers and stay null when their key is missing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenteVo.Generator
{
    public class Config
    {
        /// <summary>
        /// Dictionary keys come from the JSON object's property names; with no Forms key this stays
        /// null rather than empty.
        /// </summary>
        public Dictionary<string, GeneratorFormConfig> Forms { get; set; }
        public GeneratorParametersGroupedConfig Parameters { get; set; }
    }

    public class GeneratorParametersGroupedConfig
    {
        public ParametersControlsConfig Controls { get; set; }
        public ParametersNavigationsConfig Navigations { get; set; }
        public ParametersEngineeringConfig Engineering { get; set; }
        public ParametersMiscConfig Misc { get; set; }
        public ParametersMode Mode { get; set; }
    }

    public class ParametersMiscConfig
    {
        public ParametersMiscDrapeConfig Drape { get; set; }
    }

    public class ParametersMiscDrapeConfig
    {
        /// <summary>
        /// Id properties without an initializer fall back to 0 when the JSON omits them.
        /// </summary>
        public int FloorMaterialId { get; set; }
        public int WallMaterialId { get; set; }
        /// <summary>
        /// Stored as a free string; this class does not check it against any fixed set of values.
        /// </summary>
        public string TessDetail { get; set; } = "medium";
    }

    public class ParametersControlsConfig
    {
        public double RoundingRadius { get; set; } = 150;
        /// <summary>
        /// LightingFixtures and Sensors have their own WallGap and Gap with the same defaults, but
        /// each section is read separately, so changing one default leaves the others as they are.
        /// </summary>
        public double WallGap { get; set; } = 300;
        public double Gap { get; set; } = 200;
        public bool InteractiveUnionMode { get; set; } = true;
        public ParametersLightingZonesConfig LightingZones { get; set; }
        public ParametersLightingFixturesConfig LightingFixtures { get; set; }
        public ParametersSensorsConfig Sensors { get; set; }
    }

    public class ParametersLightingZonesConfig
    {
        /// <summary>
        /// The JSON key is CreateFromMsByDefault, not the property name, so the property can be
        /// renamed but config files must keep this key.
        /// </summary>
        [JsonProperty("CreateFromMsByDefault")]
        public bool CreateFromMicroservicesByDefault { get; set; } = false;
        public int FloorStyleId { get; set; }
        public double VerticalOffset { get; set; } = 15;
        public string SourceMode { get; set; } = "room";
        public string TemplateControlType { get; set; } = "LA";
    }

    public class ParametersLightingFixturesConfig
    {
        public double WallGap { get; set; } = 300;
        public double Gap { get; set; } = 200;
        public double Rotation { get; set; } = 0;
        public double AlignTolerance { get; set; } = 100;
        public double AlignToContourTolerance { get; set; } = 200;
        public bool MaskEmptyCells { get; set; } = false;
        public bool EqualizeCells { get; set; } = false;
        public double VerticalOffset { get; set; } = 30;
        /// <summary>
        /// Rows and Columns are separate settings, each defaulting to 4.
        /// </summary>
        public int Rows { get; set; } = 4;
        public int Columns { get; set; } = 4;
        public int FloorStyleId { get; set; }
        public string TessellationMode { get; set; } = "ReflexProjection";
        public string RemnantMergeDirection { get; set; } = "HorizontalLeft";
    }

    public class ParametersSensorsConfig
    {
        public double WallGap { get; set; } = 300;
        public double Gap { get; set; } = 200;
        public double SensorRadius { get; set; } = 1200;
        public double Rotation { get; set; } = 0;
        public double VerticalOffset { get; set; } = 45;
        public double SnapToLightTolerance { get; set; } = 200;
        public int FloorStyleIdMs { get; set; }
        public int FloorStyleIdLs { get; set; }
    }

    public class ParametersNavigationsConfig
    {
        public ParametersRoomConfig Room { get; set; }
        public ParametersFloorConfig Floor { get; set; }
    }

    public class ParametersRoomConfig
    {
        /// <summary>
        /// Navigation offsets default to negative values (-15 here, -30 for the floor), while
        /// control-layer offsets default to positive 15, 30 and 45.
        /// </summary>
        public double VerticalOffset { get; set; } = -15;
        public int FloorStyleId { get; set; }
        public double ContourSimplifyTolerance { get; set; } = 1;
    }

    public class ParametersFloorConfig
    {
        public double VerticalOffset { get; set; } = -30;
        public int FloorStyleId { get; set; }
        public double FloorRoundingRadius { get; set; } = 5000;
        public double FloorSmoothTolerance { get; set; } = 1000;
        public double FloorOffset { get; set; } = 10000;
        /// <summary>
        /// This default is far smaller than the other floor tolerances, whose defaults range from
        /// 50 to 10000.
        /// </summary>
        public double FloorAxisTolerance { get; set; } = 0.05;
        public double FloorNotchTolerance { get; set; } = 6000;
        public double FloorGapTolerance { get; set; } = 1000;
        public double FloorSegmentExtendTolerance { get; set; } = 50;
        public double FloorUseEndpointMaxTolerance { get; set; } = 200;
    }

    public class ParametersEngineeringConfig
    {
        public ParametersEngineeringLightingFixturesConfig LightingFixtures { get; set; }
    }

    public class ParametersEngineeringLightingFixturesConfig
    {
        public int LightingFixturesLevelId { get; set; }
        /// <summary>
        /// With no initializer, this offset is 0 when omitted, while AddSlabThicknessToOffset below
        /// defaults to true.
        /// </summary>
        public double LightingFixturesVerticalOffset { get; set; }
        public int LightingFixturesStyleId { get; set; }
        public bool AddSlabThicknessToOffset { get; set; } = true;
    }

    public class ParametersMode
    {
        /// <summary>
        /// The class and its property share the name Mode, so this value is reached as
        /// Parameters.Mode.Mode.
        /// </summary>
        public string Mode { get; set; } = "automatic";
        public string ControlType { get; set; } = "lights";
    }
}
