namespace Velveren.Common
{
    /// <summary>
    /// Положение и вид окна, хранимые в настройках инструмента под Forms.&lt;имя формы&gt;
    /// </summary>
    public class WebFormConfig
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int Top { get; set; }

        public int Left { get; set; }

        /// <summary>
        /// Масштаб страницы; 0 — не задан
        /// </summary>
        public double Zoom { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Цвет заголовка окна, "#RRGGBB"
        /// </summary>
        public string TitleBarColor { get; set; }

        /// <summary>
        /// Цвет рамки окна, "#RRGGBB"
        /// </summary>
        public string BorderColor { get; set; }

        public static string CreateZiqquratTitleBarColor() => "#1F2328";

        public static string CreateZiqquratBorderColor() => "#3A3F45";
    }
}
