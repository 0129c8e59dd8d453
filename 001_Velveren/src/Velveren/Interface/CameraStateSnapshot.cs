/*
 * Holds one camera state as settable properties: a schema version, a sequence number, a UTC
 * timestamp, a view id and kind, a validity flag with its reason, and four camera vectors.
 */
namespace Velveren.Interface
{
    /// <summary>
    /// Состояние камеры активного вида: 014 публикует его в renga/event/view/camera_changed (JSON),
    /// другие инструменты читают
    /// </summary>
    public record CameraStateSnapshot
    {
        /// <summary>
        /// Every new instance starts at 1 unless this is set.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public long Sequence { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string ViewId { get; set; }
        public string ViewKind { get; set; }
        public bool IsValid { get; set; }
        public string Reason { get; set; }
        public CameraVector3 Position { get; set; }
        public CameraVector3 Target { get; set; }
        public CameraVector3 UpVector { get; set; }
        public CameraVector3 Forward { get; set; }
    }
}
