/*
 * Shared base for the flight message handlers: it holds the web bridge, the flight state, the
 * camera and import handling object and an optional storage, and offers helpers that the handlers
 * call after they change state. SaveAndUpdateUI first refreshes the current path from state. It
 * then writes views and paths to storage when storage exists, and finally pushes points, generated
 * points, views and paths to the page. UpdateUI alone does only the push.
 */
using RenteVo.Flight.Models;
using NLog;

namespace RenteVo.Flight.Handlers
{
    /// <summary>
    /// Abstract base class for flight message handlers
    /// </summary>
    abstract class BaseHandler
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected readonly FlightWeb FlightWeb;
        protected readonly FlightState State;
        protected readonly Handling Handling;
        /// <summary>
        /// Null means nothing is persisted; SaveAndUpdateUI then only refreshes the page.
        /// </summary>
        protected readonly FlightStorage? Storage;

        protected BaseHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage? storage)
        {
            this.FlightWeb = flightWeb ?? throw new ArgumentNullException(nameof(flightWeb));
            this.State = state ?? throw new ArgumentNullException(nameof(state));
            this.Handling = handling ?? throw new ArgumentNullException(nameof(handling));
            this.Storage = storage;
        }

        /// <summary>
        /// Handles error logging and UI feedback
        /// </summary>
        protected void HandleError(string operation, Exception ex, string userMessage)
        {
            Logger.Error(ex, $"{operation} failed");
            // Shows the message as a warning toast and tells the page the job is done, so callers
            // without a finally block still end the job.
            this.FlightWeb.SendMessageToast("Полет", "warning", new List<string> { userMessage }, true);
            this.FlightWeb.SendMessageJobDone();
        }

        /// <summary>
        /// Saves current state and updates UI
        /// </summary>
        protected void SaveAndUpdateUI()
        {
            if (Storage != null)
            {
                // Must run before the SavePaths call; reordering would write the path list before
                // the current path is refreshed.
                State.UpdateCurrentFlightPath();
                // Copies the lists so storage receives snapshots rather than the live collections.
                Storage.SaveViews(new List<ViewState>(State.Views));
                Storage.SavePaths(new List<FlightPath>(State.FlightPaths));
            }
            UpdateUI();
        }

        /// <summary>
        /// Updates UI with current state
        /// </summary>
        protected void UpdateUI()
        {
            this.FlightWeb.SendMessage("PointsUpdated", new List<string>(State.Points));
            this.FlightWeb.SendMessage("GeneratedUpdated", new List<string>(State.GeneratedPoints));
            this.FlightWeb.SendViewsUpdated();
            this.FlightWeb.SendFlightPathsUpdated();
        }

        /// <summary>
        /// Sends success message toast
        /// </summary>
        protected void SendSuccess(string message)
        {
            this.FlightWeb.SendMessageToast("Полет", "gray-100", new List<string> { message }, true);
        }
    }
}
