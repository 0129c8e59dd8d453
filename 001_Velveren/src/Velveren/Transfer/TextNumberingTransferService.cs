using System.Text;
using System.Text.RegularExpressions;

namespace Velveren.Transfer
{
    /// <summary>
    /// Нумерация (тип подключения, шкаф, линия, устройство) в тексте модели: "DALI 1.2.3", "1-2-3";
    /// перенос её между текстами и объектами
    /// </summary>
    public static partial class TextNumberingTransferService
    {
        public sealed class NumberingData
        {
            public NumberingData(string contype, int cab, int lin, int dev) { Contype = contype; Cab = cab; Lin = lin; Dev = dev; }
            public string Contype { get; }
            public int Cab { get; }
            public int Lin { get; }
            public int Dev { get; }
        }

        private static readonly Regex NumberingPattern =
            new Regex(@"(?<t>[A-Za-zА-Яа-яЁё]*)\s*(?<c>\d+)[.\-/](?<l>\d+)[.\-/](?<d>\d+)", RegexOptions.Compiled);

        /// <summary>Первая нумерация в тексте; null - её нет</summary>
        public static NumberingData ParseNumberingFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var m = NumberingPattern.Match(text);
            if (!m.Success) return null;
            return new NumberingData(m.Groups["t"].Value, int.Parse(m.Groups["c"].Value), int.Parse(m.Groups["l"].Value), int.Parse(m.Groups["d"].Value));
        }

        /// <summary>Текст документа: абзацы через перевод строки</summary>
        public static string ExtractTextFromRichText(Renga.IRichTextDocument document)
        {
            if (document == null) return "";
            var sb = new StringBuilder();
            for (int p = 0; p < document.ParagraphCount; p++)
            {
                if (p > 0) sb.Append('\n');
                var paragraph = document.GetParagraph(p);
                for (int t = 0; t < paragraph.TokenCount; t++)
                    sb.Append(paragraph.GetToken(t).Text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Один уровень: тот же id или отметки обоих известны и различаются не больше допуска
        /// </summary>
        public static bool AreLevelsEquivalent(int levelId1, int levelId2, IReadOnlyDictionary<int, double> levelElevations, double levelElevationTolerance)
        {
            if (levelId1 == levelId2) return true;
            if (levelElevations == null) return false;
            return levelElevations.TryGetValue(levelId1, out double h1) && levelElevations.TryGetValue(levelId2, out double h2)
                && Math.Abs(h1 - h2) <= levelElevationTolerance;
        }
    }
}
