namespace RenteVo.Generator
{
    public enum TessellationMode { Standard, SmartBsp, ChebyshevVoronoi, ReflexGrid, ReflexProjection }
    public class GeneratorFormConfig { }
}
