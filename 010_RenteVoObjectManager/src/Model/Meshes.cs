using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenteVo.ObjectManager.Model
{
    /// <summary>
    /// Payload for a table view: row dictionaries plus column definitions, with device analysis
    /// fields filled only for the device scope.
    /// </summary>
    class Meshes
    {
        public List<Dictionary<string, object>> Items;
        public List<Column> Columns;

        /// <summary>Результат анализа по устройствам в корзине (только для Scope=device). Иначе null.</summary>
        public DeviceAnalysis DeviceAnalysis { get; set; }

        /// <summary>Граф устройств для вкладки «Graph» (только для Scope=device).</summary>
        public GraphDto Graph { get; set; }

        /// <summary>Диагностика: время GetObjectsByMeshIds в миллисекундах (null если не device).</summary>
        public int? GetMeshesMs { get; set; }

        /// <summary>Диагностика: время AnalyzeDeviceSelection в миллисекундах (null если не device).</summary>
        public int? TreeMs { get; set; }

        /// <summary>Диагностика: время LoadMs в миллисекундах (null если не device).</summary>
        public int? LoadMs { get; set; }

        /// <summary>Область GetMeshes (device, cabinet, all и т.д.).</summary>
        public string Scope { get; set; }

        public Meshes()
        {
            Columns = new List<Column>();
        }
    }

    /// <summary>
    /// Lower-case property names are kept because they are serialised to JSON under these exact
    /// names for the front end.
    /// </summary>
    class Column
    {
        public string title { get; set; }
        public string field { get; set; }
        public string topCalc { get; set; } = "";
        public string formatter { get; set; } = "";
        public TopCalcParams topCalcParams { get; set; }
        public string hozAlign { get; set; } = "left";
        public string editor { get; set; } = "";
        public string sorter { get; set; } = "string";
        public object formatterParams { get; set; }
        public string topCalcFormatter { get; set; } = "";
        public TopCalcFormatterParams topCalcFormatterParams { get; set; }
    }

    class TopCalcParams
    {
        /// <summary>
        /// Plain public field, still serialised by Newtonsoft.Json; null is written as null rather
        /// than omitted by default.
        /// </summary>
        public int? precision;
    }

    class FormatterParams
    {
        public int? precision;
    }

    class TopCalcFormatterParams
    {
        public string defaultClass { get; set; }
        public string warningClass { get; set; }
        public string dangerClass { get; set; }
        public int? warningLevel { get; set; }
        public int? dangerLevel { get; set; }
    }
}
