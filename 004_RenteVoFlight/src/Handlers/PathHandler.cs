/*
 * Manages the list of named flight paths: creating a path, saving a new variant, switching,
 * deleting and renaming, chosen by the message name. Create, save and switch first refresh the
 * current path from state and then change the path list; delete and rename act on a path chosen by
 * its Guid. Each change goes through SaveAndUpdateUI so that storage and the page receive the new
 * lists. A finally block ends every request with a job-done message.
 */
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.Flight.Handlers
{
    /// <summary>
    /// Handler for flight path related messages
    /// </summary>
    class PathHandler : BaseHandler, IFlightMessageHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public PathHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage? storage)
            : base(flightWeb, state, handling, storage)
        {
        }

        public bool CanHandle(string messageName)
        {
            return messageName == "CreateFlightPath" || messageName == "SaveFlightPath"
                || messageName == "SwitchFlightPath" || messageName == "DeleteFlightPath"
                || messageName == "RenameFlightPath";
        }

        public void Handle(JObject data)
        {
            string? name = data["Name"]?.ToString();

            switch (name)
            {
                case "CreateFlightPath":
                    HandleCreateFlightPath(data);
                    break;
                case "SaveFlightPath":
                    HandleSaveFlightPath(data);
                    break;
                case "SwitchFlightPath":
                    HandleSwitchFlightPath(data);
                    break;
                case "DeleteFlightPath":
                    HandleDeleteFlightPath(data);
                    break;
                case "RenameFlightPath":
                    HandleRenameFlightPath(data);
                    break;
            }
        }

        private void HandleCreateFlightPath(JObject data)
        {
            try
            {
                // A name that is blank or only spaces is trimmed to empty and replaced below.
                string? name = null;

                if (data["Data"] is JObject createData && createData["name"] != null)
                {
                    name = createData["name"].ToString()?.Trim();
                }

                if (string.IsNullOrEmpty(name))
                {
                    // The default name uses the state's counter, e.g. counter 3 gives "Маршрут 3".
                    name = $"Маршрут {State.PathCounter}";
                }

                // Called while the old path is still current, before CreateFlightPath changes the
                // path list.
                State.UpdateCurrentFlightPath();
                State.CreateFlightPath(name);

                SaveAndUpdateUI();
            }
            catch (Exception ex)
            {
                HandleError("CreateFlightPath", ex, "Ошибка создания маршрута");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleSaveFlightPath(JObject data)
        {
            try
            {
                string name;

                // Unlike create, any name that is present is used untrimmed, so an empty string
                // becomes an empty name; only a missing field falls back to the counter name.
                if (data["Data"] is JObject saveData && saveData["name"] != null)
                {
                    name = saveData["name"].ToString();
                }
                else
                {
                    name = $"Маршрут {State.PathCounter}";
                }

                State.UpdateCurrentFlightPath();
                // Saving a variant adds a new path entry through the same call as create, then
                // confirms with a toast that names it.
                State.CreateFlightPath(name);

                SaveAndUpdateUI();
                SendSuccess($"Вариант '{name}' сохранён");
            }
            catch (Exception ex)
            {
                HandleError("SaveFlightPath", ex, "Ошибка сохранения варианта");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleSwitchFlightPath(JObject data)
        {
            try
            {
                if (data["Data"] is JObject switchData && switchData["pathId"] != null)
                {
                    // An id that is not a valid Guid is ignored without a toast.
                    if (Guid.TryParse(switchData["pathId"].ToString(), out Guid pathId))
                    {
                        // The refresh must happen before the switch, while the old path is still
                        // current.
                        State.UpdateCurrentFlightPath();
                        State.SwitchFlightPath(pathId);

                        SaveAndUpdateUI();

                        // Sent after SaveAndUpdateUI, so the page gets the switched path's points
                        // and generated points, followed by the id of the new current path in the
                        // default hyphenated Guid form.
                        this.FlightWeb.SendMessage("PointsUpdated", new List<string>(State.Points));
                        this.FlightWeb.SendMessage("GeneratedUpdated", new List<string>(State.GeneratedPoints));
                        this.FlightWeb.SendMessage("CurrentFlightPathChanged", pathId.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError("SwitchFlightPath", ex, "Ошибка переключения варианта");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleDeleteFlightPath(JObject data)
        {
            try
            {
                if (data["Data"] is JObject deleteData && deleteData["pathId"] != null)
                {
                    if (Guid.TryParse(deleteData["pathId"].ToString(), out Guid pathId))
                    {
                        // CurrentFlightPathId is read right after this to learn whether any path
                        // is still current.
                        State.DeleteFlightPath(pathId);

                        // With no current path left, the page is sent empty point lists before the
                        // save-and-refresh sends the state's own lists.
                        if (State.CurrentFlightPathId == null)
                        {
                            this.FlightWeb.SendMessage("PointsUpdated", new List<string>());
                            this.FlightWeb.SendMessage("GeneratedUpdated", new List<string>());
                        }

                        SaveAndUpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError("DeleteFlightPath", ex, "Ошибка удаления варианта");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleRenameFlightPath(JObject data)
        {
            try
            {
                // Both pathId and name are required; the name is passed as given, without
                // trimming.
                if (data["Data"] is JObject renameData && renameData["pathId"] != null && renameData["name"] != null)
                {
                    if (Guid.TryParse(renameData["pathId"].ToString(), out Guid pathId))
                    {
                        State.RenameFlightPath(pathId, renameData["name"].ToString());
                        SaveAndUpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError("RenameFlightPath", ex, "Ошибка переименования варианта");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }
    }
}
