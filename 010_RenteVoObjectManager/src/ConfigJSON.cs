/*
 * Plain settings classes for the tool's user configuration, with hotkeys, view options, copy
 * rules, address options, column-template selection and catalogue URLs nested under Config. Many
 * view flags and positions are nullable, so an absent setting stays null instead of turning into
 * false or 0. Callers must therefore supply their own defaults. Column and its parameter classes
 * describe table columns by formatter, editor, sorter and top-calculation settings.
 */
using System.Windows.Forms;

namespace RenteVo.ObjectManager
{
    public class Config
    {
        /// <summary>
        /// Each hotkey keeps action, modifier and key as plain strings. No parsing or validation
        /// happens in these classes.
        /// </summary>
        public Hotkey[] Hotkeys { get; set; }

        /// <summary>
        /// Typed as object, so whatever structure is stored here is kept without a fixed schema.
        /// </summary>
        public object Forms { get; set; }

        public string viewMode { get; set; }
        /// <summary>
        /// Null means the setting was not saved, which is distinct from false.
        /// </summary>
        public bool? numeratorVisible { get; set; }
        public bool? numeratorOverlayEnabled { get; set; }
        /// <summary>
        /// Both coordinates are nullable; null means no overlay position has been stored.
        /// </summary>
        public int? numeratorOverlayX { get; set; }
        public int? numeratorOverlayY { get; set; }
        public bool? numeratorOverlayPosDip { get; set; }
        public bool? tableVisible { get; set; }
        public bool? analysisVisible { get; set; }
        public bool? schemaVisible { get; set; }
        public string graphKind { get; set; }
        public bool? graphFullCondensed { get; set; }
        /// <summary>Id активного шаблона колонок (<see cref="ColumnTemplate.Id"/>).</summary>
        public string selectedColumnTemplateId { get; set; }

        /// <summary>Область шаблонов укрупнённого состава — JSON <c>columnTemplateScope</c>.</summary>
        public string columnTemplateScope { get; set; }

        /// <summary>
        /// copyProperty and copyText have the same shape, a list of names plus a flag, but they are
        /// separate types.
        /// </summary>
        public Copyproperty copyProperty { get; set; }

        public Copytext copyText { get; set; }

        public Addressoptions addressOptions { get; set; }

        public Copyroute copyRoute { get; set; }

        public ProjectProperties projectProperties { get; set; }

        public BamCatalogConfig bamCatalog { get; set; }
    }
    public class BamCatalogConfig
    {
        public string Url { get; set; }
    }
    public class Hotkey
    {
        public string action { get; set; }
        public string modifier { get; set; }
        public string key { get; set; }
    }
    public class Copyproperty
    {
        public string[] listName { get; set; }

        public bool withSinonim { get; set; }
    }

    public class Copytext
    {
        public string[] listName { get; set; }

        public bool withSinonim { get; set; }
    }

    public class Addressoptions
    {
        /// <summary>
        /// startDev is a non-nullable int, so a missing value becomes 0. startZero stays null when
        /// it is absent.
        /// </summary>
        public int startDev { get; set; }
        public bool? startZero { get; set; }
    }

    public class Copyroute
    {
        /// <summary>
        /// Four separate string arrays hold the source and target property lists for objects and
        /// for routes.
        /// </summary>
        public string[] listObjectSourceProperty { get; set; }
        public string[] listObjectTargetProperty { get; set; }
        public string[] listRouteSourceProperty { get; set; }
        public string[] listRouteTargetProperty { get; set; }
    }

    public class Column
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string TopCalc { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, unlike the other string properties of
        /// Column.
        /// </summary>
        public string TopCalcFormatter { get; set; } = "";
        public string HozAlign { get; set; } 
        public TopCalcParams TopCalcParams { get; set; }
        public string Editor { get; set; }
        public string Formatter { get; set; }
        public FormatterParams FormatterParams { get; set; }
        public string Sorter { get; set; }
        public TopCalcFormatterParams TopCalcFormatterParams { get; set; }
    }

    public class TopCalcParams
    {
        /// <summary>
        /// A public field rather than a property. It is nullable, so a missing precision stays
        /// null.
        /// </summary>
        public int? Precision;
    }

    public class FormatterParams
    {
        public int? Precision;
    }

    public class TopCalcFormatterParams
    {    
        public string DefaultClass { get; set; }
        public string WarningClass { get; set; }
        public string DangerClass { get; set; }
        /// <summary>
        /// Both levels are nullable, so either threshold can be left unset.
        /// </summary>
        public int? WarningLevel { get; set; }
        public int? DangerLevel { get; set; }
    }

    public class ProjectProperties
    {
        /// <summary>URL справочника типов и элементов Obtador (PIM form / GUID).</summary>
        public string TypesUrl { get; set; }

        /// <summary>
        /// Kept alongside TypesUrl as a separate URL.
        /// </summary>
        public string PropertiesUrl { get; set; }
    }
}
