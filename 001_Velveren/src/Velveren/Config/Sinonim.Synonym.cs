namespace Velveren.Config
{
    // Synonym - новое имя Sinonim (010 зовёт его Synonym): те же списки под именами Synonym*
    public partial class Sinonim
    {
        public string SynonymToString(string? searchValue) => SinonimToString(searchValue);

        public string[]? SynonymToArray(string searchValue) => SinonimToArray(searchValue);
    }

    public partial class Similary
    {
        // Списки, которые читает 010 (тип подключения, эл. линия, адрес, группа и тип объекта, тип БАМ)
        public string[] contype { get; set; } = new string[0];
        public string[] elm { get; set; } = new string[0];
        public string[] addr { get; set; } = new string[0];
        public string[] objgrp { get; set; } = new string[0];
        public string[] objtype { get; set; } = new string[0];
        public string[] bam { get; set; } = new string[0];

        /// <summary>
        /// Список по его имени; false, если такого списка нет
        /// </summary>
        public bool TryGet(string name, out string[] values)
        {
            values = typeof(Similary).GetProperty(name)?.GetValue(this) as string[];
            return values != null;
        }
    }
}
