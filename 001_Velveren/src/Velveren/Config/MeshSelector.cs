using Velveren.Common;

namespace Velveren.Config
{
    /// <summary>
    /// Root of the mesh selection settings; all three parts may be absent from the file.
    /// </summary>
    public class MeshSelector
    {
        public Export? export { get; set; } // параметры экспорта
        public List<Template>? templates { get; set; } // список возможных слоев
        public List<Rule>? rules { get; set; } // список правил для моделей (индивидуальные правила слоя)

    }
    public class Export
    {
        public string format { get; set; }
        public List<string>? templates { get; set; }
    }
    public class Template
    {
        public string? id { get; set; } // id - используется для ссылочных массивов 
        public string name { get; set; } // выгружаемый блок в имени меша
        public string? desc { get; set; } // описание для чего нужен данный слой или префикс
        /// <summary>
        /// When true, the layer's meshes are split by building level.
        /// </summary>
        public bool split_by_level { get; set; } // делить по уровням
        /// <summary>
        /// Default material as a float array, used when no other material applies.
        /// </summary>
        public float[]? material { get; set; } // материал, используемый по умолчанию
        public List<Condition>? conditions { get; set; } // Список условий

    }
}
