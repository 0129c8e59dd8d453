namespace Velveren.Import.Renga
{
    /// <summary>
    /// Обертка над видом приложения
    /// </summary>
    public class View
    {
        readonly global::Renga.IView _view;

        public View(global::Renga.IView view)
        {
            _view = view;
        }

        public global::Renga.ViewType Type => _view.Type;

        /// <summary>
        /// Вид модели; для вида без модели члены ModelView бросают исключение
        /// </summary>
        public ModelView ModelView => new ModelView(_view);
    }
}
