/*
 * Edits and stores the user's key points. It adds the current camera position as a point, deletes
 * one point by index, clears all of them, and saves or loads them as a text file with one point
 * per line. Each change to state is followed by SaveAndUpdateUI so storage and the page stay in
 * step. Save and load finish in callbacks, so their job-done is sent from there; the other
 * operations end in a finally block.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Globalization;

namespace RenteVo.Flight.Handlers
{
    /// <summary>
    /// Handler for point-related messages (SetPoint, DeletePoint, ClearPoints, SavePoints, LoadPoints)
    /// </summary>
    class PointHandler : BaseHandler, IFlightMessageHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Invariant culture writes '.' decimals, the same form that loading rewrites commas into.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.InvariantCulture;

        public PointHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage? storage)
            : base(flightWeb, state, handling, storage)
        {
        }

        public bool CanHandle(string messageName)
        {
            return messageName == "SetPoint" || messageName == "DeletePoint" || messageName == "ClearPoints"
                || messageName == "SavePoints" || messageName == "LoadPoints";
        }

        public void Handle(JObject data)
        {
            string? name = data["Name"]?.ToString();

            switch (name)
            {
                case "SetPoint":
                    HandleSetPoint();
                    break;
                case "DeletePoint":
                    HandleDeletePoint(data);
                    break;
                case "ClearPoints":
                    HandleClearPoints();
                    break;
                case "SavePoints":
                    HandleSavePoints();
                    break;
                case "LoadPoints":
                    HandleLoadPoints();
                    break;
            }
        }

        private void HandleSetPoint()
        {
            try
            {
                // The up vector returned with the camera is discarded; points store only position
                // and target.
                var (pos, target, _) = this.Handling.GetCameraPosition();

                // Example: a camera at (1.5, 2, 3) looking at (0, 0, 0) gives "1.5 2 3 0 0 0".
                string point = string.Format(_culture, "{0} {1} {2} {3} {4} {5}",
                    pos.X, pos.Y, pos.Z, target.X, target.Y, target.Z);

                State.AddPoint(point);
                SaveAndUpdateUI();
            }
            catch (Exception ex)
            {
                HandleError("SetPoint", ex, "Ошибка добавления точки");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleDeletePoint(JObject data)
        {
            try
            {
                // A missing or non-numeric index shows a warning and changes nothing; an index
                // that parses is passed on without a range check here.
                if (data["Data"] is JObject deleteData && deleteData["index"] != null
                    && int.TryParse(deleteData["index"].ToString(), out int index))
                {
                    State.DeletePoint(index);
                    SaveAndUpdateUI();
                }
                else
                {
                    this.FlightWeb.SendMessageToast("Полет", "warning", new List<string> { "Неверный индекс точки" }, true);
                }
            }
            catch (Exception ex)
            {
                HandleError("DeletePoint", ex, "Ошибка удаления точки");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleClearPoints()
        {
            try
            {
                State.ClearPoints();
                SaveAndUpdateUI();
            }
            catch (Exception ex)
            {
                // Failures are only logged, without a toast.
                _logger.Error(ex, "ClearPoints failed");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleSavePoints()
        {
            try
            {
                // The picker is created on the first save with FlightWeb's synchronization context
                // and then reused.
                if (FlightWeb.filePicker == null)
                {
                    FlightWeb.filePicker = new Velveren.Common.FilePicker(FlightWeb.synchronizationContext);
                }

                // Job-done is sent inside the callback, so it follows the picker's result; an
                // empty or null path skips writing but still ends the job.
                FlightWeb.filePicker.ShowSaveFilePicker((string? filePath) =>
                {
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        try
                        {
                            // Writes the current points one per line, overwriting any existing
                            // file.
                            System.IO.File.WriteAllLines(filePath, State.Points);
                            SendSuccess("Точки сохранены");
                        }
                        catch (Exception ex)
                        {
                            HandleError("Save file", ex, "Ошибка сохранения файла");
                        }
                    }
                    this.FlightWeb.SendMessageJobDone();
                }, ".txt", "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*", "");
            }
            catch (Exception ex)
            {
                // Reached only if opening the picker throws; HandleError sends the job-done.
                HandleError("SavePoints", ex, "Ошибка сохранения файла");
            }
        }

        private void HandleLoadPoints()
        {
            try
            {
                // Posting to the synchronization context runs the dialog on that context's thread;
                // this method returns before the user picks a file.
                this.FlightWeb.synchronizationContext.Post(_ =>
                {
                    try
                    {
                        string? filePath = null;
                        // A cancelled dialog leaves filePath null, so nothing is loaded.
                        using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
                        {
                            dialog.Filter = "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*";
                            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                filePath = dialog.FileName;
                            }
                        }

                        if (!string.IsNullOrEmpty(filePath))
                        {
                            try
                            {
                                string[] lines = System.IO.File.ReadAllLines(filePath);
                                // Commas become dots so that comma-decimal files parse, e.g. "1,5
                                // 2 3 0 0 0" becomes "1.5 2 3 0 0 0"; every comma in the line is
                                // replaced.
                                lines = lines.Select(line => line.Replace(",", ".")).ToArray();
                                // Lines are passed on as read, including blank ones, before the
                                // save and refresh.
                                State.LoadPoints(lines);
                                SaveAndUpdateUI();
                                SendSuccess("Точки загружены");
                            }
                            catch (Exception ex)
                            {
                                HandleError("Load file", ex, "Ошибка загрузки файла");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "LoadPoints dialog failed");
                    }
                    finally
                    {
                        // Runs after the dialog and any load, even on failure, and ends the job.
                        this.FlightWeb.SendMessageJobDone();
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // Reached only if posting itself throws.
                HandleError("LoadPoints", ex, "Ошибка загрузки файла");
            }
        }
    }
}
