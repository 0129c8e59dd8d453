namespace RenteVo.Flight.Models
{
    /// <summary>
    /// Model for flight path data
    /// </summary>
    public class FlightPath
    {
        /// <summary>
        /// Unique identifier for the flight path
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Name of the flight path
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// List of flight points in format "x y z x1 y1 z1"
        /// </summary>
        public List<string> Points { get; set; } = new List<string>();

        /// <summary>
        /// List of generated points in format "x y z x1 y1 z1"
        /// </summary>
        public List<string> GeneratedPoints { get; set; } = new List<string>();

        /// <summary>
        /// Generation type: "Generate" or "GenerateSmooth"
        /// </summary>
        public string GenerationType { get; set; } = "Generate";

        /// <summary>
        /// Number of frames for generation
        /// </summary>
        public int Frames { get; set; } = 30;

        /// <summary>
        /// Interval for smooth generation
        /// </summary>
        public int Interval { get; set; } = FlightConstants.DEFAULT_INTERVAL;
    }
}
