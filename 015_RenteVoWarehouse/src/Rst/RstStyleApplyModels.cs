/*
 * Plain data types for RST style variants: a variant payload with parameter values, property
 * definitions and property values, plus request bodies for applying and capturing a style. They
 * hold data only and contain no logic. List properties start empty, while strings, Overrides and
 * nested objects start null.
 */
namespace RenteVo.Warehouse.Rst
{
    public class RstVariantPayload
    {
        public int RstPackageId { get; set; }
        public int RstVariantId { get; set; }
        public string StyleName { get; set; }
        public Guid EntityTypeId { get; set; }
        public string RstHash { get; set; }
        public string RstVersion { get; set; }
        public string MetaVersion { get; set; }
        public bool RequiresPortRebuild { get; set; }
        public List<RstVariantValue> ParameterValues { get; set; } = new List<RstVariantValue>();
        public List<RstPropertyDefinition> PropertyDefs { get; set; } = new List<RstPropertyDefinition>();
        public List<RstVariantPropertyValue> PropertyValues { get; set; } = new List<RstVariantPropertyValue>();
    }

    public class RstVariantValue
    {
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public string RawValue { get; set; }
        /// <summary>
        /// ValueKind reads "fixed" unless set otherwise; ValueMeta stays null unless it is
        /// assigned.
        /// </summary>
        public string ValueKind { get; set; } = "fixed";
        public RstValueMeta ValueMeta { get; set; }
    }

    public class RstValueMeta
    {
        /// <summary>
        /// All three bounds are nullable, so a missing min, max or step stays null rather than
        /// reading as zero.
        /// </summary>
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Step { get; set; }
        public string Param { get; set; }
    }

    public class RstPropertyDefinition
    {
        /// <summary>
        /// PropertyGuid is a value type, so when it is not set it holds Guid.Empty rather than
        /// null.
        /// </summary>
        public Guid PropertyGuid { get; set; }
        public string PropertyName { get; set; }
        public string PropertyType { get; set; }
        public string PropertyText { get; set; }
    }

    public class RstVariantPropertyValue
    {
        public Guid PropertyGuid { get; set; }
        public string PropertyName { get; set; }
        public string PropertyType { get; set; }
        public string RawValue { get; set; }
    }

    // 웹(JS) → C# 요청 DTO
    public class RstStyleApplyRequest
    {
        public int PackageId { get; set; }
        public int VariantId { get; set; }
        /// <summary>
        /// Overrides has no initializer, so unlike the list properties it is null unless the sender
        /// supplies it.
        /// </summary>
        public Dictionary<string, string> Overrides { get; set; }
        public RstVariantPayload Payload { get; set; }
        public string RstBinBase64 { get; set; }
    }

    // 웹(JS) → C# MART 캡처 DTO
    public class RstStyleCaptureRequest
    {
        public Guid EntityTypeId { get; set; }
        public string RstHash { get; set; }
        public string RstVersion { get; set; }
        public string RstBinBase64 { get; set; }
        /// <summary>
        /// Starts empty, so an object created without setting Parameters has an empty list rather
        /// than null.
        /// </summary>
        public List<RstCaptureParameterSchema> Parameters { get; set; } = new List<RstCaptureParameterSchema>();
    }

    public class RstCaptureParameterSchema
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public List<RstCaptureEnumItem> EnumItems { get; set; } = new List<RstCaptureEnumItem>();
    }

    public class RstCaptureEnumItem
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }
}
