// Stand-in declarations of the host's API (namespace Renga) that 014 ViewportOverlay calls through
// Velveren's App and no other declaration holds: the pinned (locked) state of a model object.
// ../Host/ViewportOverlay.cs implements them.
namespace Renga
{
    public partial interface IModelObject
    {
        bool Pinned { get; set; }
    }
}
