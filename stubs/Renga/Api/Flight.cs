// Stand-in declarations of the host's API (namespace Renga) that 004 Flight calls through
// Velveren's App: the visual style of the model view and of its objects, and a picture of the view.
// Written from their callers; ../Host/Flight.cs implements them.
namespace Renga
{
    public partial interface IModelView
    {
        VisualStyle VisualStyle { get; set; }
        VisualStyle GetObjectVisualStyle(int objectId);
        /// <summary>Writes a PNG picture of the view, as its camera sees it, to filePath.</summary>
        void SaveScreenshot(int width, int height, string filePath);
    }
}
