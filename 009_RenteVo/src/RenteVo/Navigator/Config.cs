namespace RenteVo.Navigator
{
    /// <summary>
    /// Настройки окна «Навигатор» (tools/Navigator/config.json). Тот же вид, что у настроек
    /// «Модулей», но свой тип: Configuration&lt;T&gt; - один экземпляр на тип, и с общим типом
    /// окна писали бы настройки в файл друг друга. Раздел Navigator читается по путям.
    /// </summary>
    public class Config
    {
        public object Forms { get; set; }
    }
}
