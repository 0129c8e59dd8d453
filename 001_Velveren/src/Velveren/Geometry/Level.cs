/*
 * Level is a plain struct holding a height, a name and an id.
 */
namespace Velveren.Geometry
{
    /// <summary>
    /// Уровень
    /// </summary>
    [Serializable]
    public struct Level
    {
        public float H { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
