namespace RenteVo.Generator.BIM
{
    public class FloorObjectFactory { }
}
