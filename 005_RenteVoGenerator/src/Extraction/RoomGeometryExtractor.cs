namespace RenteVo.Generator.Extraction
{
    public class RoomGeometryExtractor { }
}
