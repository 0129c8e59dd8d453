namespace RenteVo.Generator
{
    public enum TessellationMode { Standard, SmartBsp, ChebyshevVoronoi, ReflexGrid, ReflexProjection }
    /// <summary>Saved window properties of a generator form (Config.Forms).</summary>
    public class GeneratorFormConfig : Velveren.Common.WebFormConfig { }
}
