namespace RenteVo.Export
{
    /// <summary>
    /// Имя пакета инструмента: папка tools/&lt;имя&gt;/ и имя плагина в статистике
    /// </summary>
    public static class InstallConventions
    {
        public const string ExportPackageId = "Export";
    }
}
