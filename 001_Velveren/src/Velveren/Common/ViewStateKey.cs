namespace Velveren.Common
{
    /// <summary>
    /// Ключ состояния активного вида: меняется при смене вида (его тип и номер)
    /// </summary>
    public static class ViewStateKey
    {
        public static string Build(global::Renga.IApplication app)
        {
            try
            {
                if (app == null || !app.HasProject()) return "no-project";
                var view = app.ActiveView;
                return view == null ? "no-view" : $"{view.Type}:{view.Id}";
            }
            catch (Exception)
            {
                return "unavailable";
            }
        }
    }
}
