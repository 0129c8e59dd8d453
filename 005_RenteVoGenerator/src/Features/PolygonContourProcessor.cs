namespace RenteVo.Generator.Features
{
    public class PolygonContourProcessor { }
    public class SensorControlBuilder { }
}
