namespace Velveren.Import.Renga
{
    public partial class Camera
    {
        /// <summary>
        /// Проекция камеры: "Perspective" при угле обзора больше нуля, иначе "Orthographic"
        /// </summary>
        public string ProjectionName => _camera.FovHorizontal > 0 ? "Perspective" : "Orthographic";
    }
}
