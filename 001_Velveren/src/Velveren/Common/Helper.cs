namespace Velveren.Common
{
    public static class Helper
    {
        /// <summary>
        /// Путь с измененным именем файла: "a/b.json", n => "merged_" + n → "a/merged_b.json"
        /// </summary>
        public static string ModifyFileName(string path, Func<string, string> modify) =>
            Path.Combine(Path.GetDirectoryName(path) ?? "", modify(Path.GetFileName(path)));
    }
}
