/*
 * Drives the model camera from flight points. It can play all generated frames in sequence, jump
 * to a frame given as text, or jump to a generated frame chosen by slider index. Each frame string
 * is parsed into a camera and a target and applied with a fixed Z-up vector. Playback runs on a
 * worker task that sends each camera change through FlightWeb.Invoke and sleeps between frames, so
 * it sends its own job-done when it finishes. The other two requests end in a finally block.
 */
using Velveren.Geometry;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.Flight.Handlers
{
    /// <summary>
    /// Handler for playback/navigation messages (Play, SetCameraPosition, SetCameraPositionFromSlider)
    /// </summary>
    class PlaybackHandler : BaseHandler, IFlightMessageHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public PlaybackHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage? storage)
            : base(flightWeb, state, handling, storage)
        {
        }

        public bool CanHandle(string messageName)
        {
            return messageName == "Play" || messageName == "SetCameraPosition" || messageName == "SetCameraPositionFromSlider";
        }

        public void Handle(JObject data)
        {
            string? name = data["Name"]?.ToString();

            switch (name)
            {
                case "Play":
                    HandlePlay(data);
                    break;
                case "SetCameraPosition":
                    HandleSetCameraPosition(data);
                    break;
                case "SetCameraPositionFromSlider":
                    HandleSetCameraPositionFromSlider(data);
                    break;
            }
        }

        private void HandlePlay(JObject data)
        {
            try
            {
                // Without a numeric sleep value nothing plays, and job-done is sent at the end of
                // the try.
                if (data["Data"] is JObject playData && playData["sleep"] != null)
                {
                    if (int.TryParse(playData["sleep"].ToString(), out int sleep))
                    {
                        // Runs off the calling thread so that the loop and its sleeps do not block
                        // the handler.
                        Task.Run(() =>
                        {
                            try
                            {
                                // A fixed Z-up vector keeps the camera horizontal, as in the other
                                // camera moves here.
                                Point3D up = new Point3D(0, 0, 1);
                                foreach (string generatedPoint in State.GeneratedPoints)
                                {
                                    var (cam, target) = FlightWeb.ParseExpression(generatedPoint);
                                    // Only the camera change goes through Invoke; parsing and
                                    // sleeping stay on the worker.
                                    this.FlightWeb.Invoke(() =>
                                    {
                                        this.Handling.SetCameraPosition(cam, target, up);
                                    });
                                    // Sleep is in milliseconds, e.g. 60 frames with sleep 40 take
                                    // at least 2.4 seconds. A value below -1 throws, which ends
                                    // playback through the catch.
                                    Thread.Sleep(sleep);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Play failed");
                                this.FlightWeb.Invoke(() =>
                                {
                                    this.FlightWeb.SendMessageToast("Полет", "warning", new List<string> { "Ошибка воспроизведения" }, true);
                                });
                            }
                            finally
                            {
                                // Job-done is sent here once the loop ends or fails, not when
                                // Handle returns.
                                this.FlightWeb.Invoke(() =>
                                {
                                    this.FlightWeb.SendMessageJobDone();
                                });
                            }
                        });
                        // Returning skips the synchronous job-done below, since the task sends it
                        // later.
                        return;
                    }
                }
                this.FlightWeb.SendMessageJobDone();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Play failed");
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleSetCameraPosition(JObject data)
        {
            try
            {
                // Data is one frame string in the six-number camera-then-target form.
                if (data["Data"] != null && data["Data"].ToString() != null)
                {
                    string expression = data["Data"].ToString();
                    var (cam, target) = FlightWeb.ParseExpression(expression);
                    Point3D up = new Point3D(0, 0, 1);
                    this.Handling.SetCameraPosition(cam, target, up);
                }
            }
            catch (Exception ex)
            {
                HandleError("SetCameraPosition", ex, "Ошибка установки позиции камеры");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleSetCameraPositionFromSlider(JObject data)
        {
            try
            {
                if (data["Data"] is JObject sliderData && sliderData["index"] != null)
                {
                    // Indices outside 0..count-1 are ignored, e.g. index 10 with 10 generated
                    // points moves nothing.
                    if (int.TryParse(sliderData["index"].ToString(), out int index) && index >= 0 && index < State.GeneratedPoints.Count)
                    {
                        string generatedPoint = State.GeneratedPoints[index];
                        var (cam, target) = FlightWeb.ParseExpression(generatedPoint);
                        Point3D up = new Point3D(0, 0, 1);
                        this.Handling.SetCameraPosition(cam, target, up);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, with no toast.
                _logger.Error(ex, "SetCameraPositionFromSlider failed");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }
    }
}
