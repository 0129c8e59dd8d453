/*
 * Turns the user's key points into a dense list of camera frames, either by interpolating each
 * neighbouring pair of points or by passing all of them to the import smoothing routine. Both ways
 * parse each six-number point into a camera and a target and build new six-number strings. They
 * then replace the state's generated points, record the generation kind, frame count and interval,
 * and save and refresh the page. Clearing drops the generated points through the same
 * save-and-refresh path. Every request ends with a job-done message from a finally block.
 */
using Velveren.Geometry;
using Velveren.Import.Renga;
using Newtonsoft.Json.Linq;
using NLog;
using System.Globalization;

namespace RenteVo.Flight.Handlers
{
    /// <summary>
    /// Handler for generation-related messages (Generate, GenerateSmooth, ClearGenerated)
    /// </summary>
    class GenerationHandler : BaseHandler, IFlightMessageHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in generated strings, e.g. 1.5
        /// stays "1.5" rather than "1,5" on a comma-decimal system.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.InvariantCulture;

        public GenerationHandler(FlightWeb flightWeb, FlightState state, Handling handling, FlightStorage? storage)
            : base(flightWeb, state, handling, storage)
        {
        }

        public bool CanHandle(string messageName)
        {
            // Used to pick this handler; Handle reads the name from the message again and ignores
            // any other value.
            return messageName == "Generate" || messageName == "GenerateSmooth" || messageName == "ClearGenerated";
        }

        public void Handle(JObject data)
        {
            string? name = data["Name"]?.ToString();

            switch (name)
            {
                case "Generate":
                    HandleGenerate(data);
                    break;
                case "GenerateSmooth":
                    HandleGenerateSmooth(data);
                    break;
                case "ClearGenerated":
                    HandleClearGenerated();
                    break;
            }
        }

        private void HandleGenerate(JObject data)
        {
            try
            {
                // A missing or non-numeric frames value leaves state untouched; only the job-done
                // in finally is sent.
                if (data["Data"] is JObject generateData && generateData["frames"] != null)
                {
                    if (int.TryParse(generateData["frames"].ToString(), out int frames))
                    {
                        List<string> generatedPoints = new List<string>();

                        // Walks n points as n-1 neighbouring pairs; with fewer than two points the
                        // loop never runs and an empty list replaces the generated points.
                        for (int i = 0; i < State.Points.Count - 1; i++)
                        {
                            string point1 = State.Points[i];
                            string point2 = State.Points[i + 1];

                            var (cam1, target1) = FlightWeb.ParseExpression(point1);
                            var (cam2, target2) = FlightWeb.ParseExpression(point2);

                            // Camera and target are interpolated separately with the same frame
                            // count; the inner loop indexes both lists by the camera list's
                            // length.
                            List<Point3D> camPoints = App.GetIntermediatePoints(cam1, cam2, frames);
                            List<Point3D> targetPoints = App.GetIntermediatePoints(target1, target2, frames);

                            for (int j = 0; j < camPoints.Count; j++)
                            {
                                // Six numbers per frame, camera first and then target, e.g. camera
                                // (0,0,10) and target (5,0,0) give "0 0 10 5 0 0".
                                string generatedPoint = string.Format(_culture, "{0} {1} {2} {3} {4} {5}",
                                    camPoints[j].X, camPoints[j].Y, camPoints[j].Z,
                                    targetPoints[j].X, targetPoints[j].Y, targetPoints[j].Z);
                                generatedPoints.Add(generatedPoint);
                            }
                        }

                        State.SetGeneratedPoints(generatedPoints);
                        // Plain interpolation takes no interval, so the default is recorded.
                        State.SetGenerationParameters("Generate", frames, FlightConstants.DEFAULT_INTERVAL);

                        SaveAndUpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError("Generate", ex, "Ошибка генерации точек");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleGenerateSmooth(JObject data)
        {
            try
            {
                if (data["Data"] is JObject generateData)
                {
                    if (generateData["frames"] != null && int.TryParse(generateData["frames"].ToString(), out int frames))
                    {
                        int interval = FlightConstants.DEFAULT_INTERVAL;
                        // Interval is optional; a missing or unparsable value keeps the default.
                        // It is only recorded with the parameters and is not passed to the
                        // smoothing call.
                        if (generateData["interval"] != null && int.TryParse(generateData["interval"].ToString(), out int intervalValue))
                        {
                            interval = intervalValue;
                        }

                        List<Vector> pointsVectors = new List<Vector>();
                        foreach (string point in State.Points)
                        {
                            var (cam, target) = FlightWeb.ParseExpression(point);
                            // Copies the coordinates into fresh Point3D values for the smoothing
                            // input.
                            pointsVectors.Add(new Vector
                            {
                                Cam = new Point3D { X = cam.X, Y = cam.Y, Z = cam.Z },
                                Target = new Point3D { X = target.X, Y = target.Y, Z = target.Z }
                            });
                        }

                        // Smoothing gets all points at once, with the requested frame count and a
                        // fixed smoothness constant; that call decides how many vectors come back.
                        List<Vector> smoothedPoints = Handling.Import.SmoothVectors(pointsVectors, frames, FlightConstants.DEFAULT_SMOOTHNESS);

                        List<string> generatedPoints = new List<string>();
                        foreach (Vector vector in smoothedPoints)
                        {
                            string generatedPoint = string.Format(_culture, "{0} {1} {2} {3} {4} {5}",
                                vector.Cam.X, vector.Cam.Y, vector.Cam.Z,
                                vector.Target.X, vector.Target.Y, vector.Target.Z);
                            generatedPoints.Add(generatedPoint);
                        }

                        State.SetGeneratedPoints(generatedPoints);
                        State.SetGenerationParameters("GenerateSmooth", frames, interval);

                        SaveAndUpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError("GenerateSmooth", ex, "Ошибка плавной генерации");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }

        private void HandleClearGenerated()
        {
            try
            {
                State.ClearGeneratedPoints();
                SaveAndUpdateUI();
            }
            catch (Exception ex)
            {
                // Failures here are only logged; no warning toast is shown.
                _logger.Error(ex, "ClearGenerated failed");
            }
            finally
            {
                this.FlightWeb.SendMessageJobDone();
            }
        }
    }
}
