/*
 * Tests the hover tooltip inside the shared "Start" host. The constructor writes a two-object
 * project, turns the tooltip on with two property ids in the shared settings and parks the cursor.
 * It then opens the project, activates the 3D view and publishes a settings change. Each test
 * drives selection, view, settings or project state on the host's UI thread and reads the result
 * through VisibleTooltip. Publish sends a marker after every message and waits up to five seconds
 * for it to arrive. Dispose switches the setting off and reopens the host's own project, so later
 * tests in the collection start without the tooltip.
 */
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using StartTests;
using Velveren.Common;
using Xunit;
using Message = Velveren.Interface.Message;

namespace HoverInspectorTests
{
    /// <summary>
    /// The tooltip of 006 as InitApp loads it in the host example: settings, view and selection
    /// in the host stand-in, the tooltip window read back from the open forms
    /// </summary>
    [Collection("Start")]
    public class HoverInspectorTests : IDisposable
    {
        /// <summary>
        /// Fixed ids let the property entries in the project match the ids listed in the settings.
        /// </summary>
        private static readonly Guid MarkId = new Guid("11111111-1111-1111-1111-111111111111");
        private static readonly Guid LengthId = new Guid("22222222-2222-2222-2222-222222222222");
        private readonly StartHost _host;

        public HoverInspectorTests(StartHost host)
        {
            _host = host;
            var path = Path.Combine(VelverenTests.TestProject.Dir, "hover.json");
            // Wall 10 carries both configured properties, and column 11 carries none; the
            // single-selection tests rely on this difference.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                levels = new[] { new { id = 1, name = "Этаж 1", elevation = 0 } },
                objects = new object[]
                {
                    new { id = 10, type = "Wall", name = "Стена 1", levelId = 1, placement = new[] { 0, 0, 0 }, box = new[] { 5000, 200, 3000 },
                          properties = new[] { new { guid = MarkId, name = "Марка", type = "String", value = (object)"С-1" },
                                               new { guid = LengthId, name = "Длина", type = "Length", value = (object)5000.25 } } },
                    new { id = 11, type = "Column", name = "Колонна 1", levelId = 1, placement = new[] { 6000, 0, 0 }, box = new[] { 400, 400, 3000 },
                          properties = new object[0] },
                },
            }));
            // Mark is listed first here, yet the text check in the tooltip test expects Length
            // before Mark.
            Configuration<HostSharedSettings>.Instance.SetValues(new Dictionary<string, object>
            {
                ["Experimental.HoverTooltipEnabled"] = true,
                ["Experimental.HoverTooltipPropertyIds"] = new[] { MarkId.ToString(), LengthId.ToString() },
            });
            // The cursor is placed before the project opens; the tooltip test later moves it to
            // (600, 500) to make the tooltip hide.
            _host.Ui(() => Cursor.Position = new Point(50, 50));
            _host.Ui(() => _host.App.OpenProject(path));
            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_View3D));
            // The payload names hoverTooltipEnabled, which is the kind of change the settings test
            // shows is checked again.
            Publish("renga/settings/changed", "{\"experimental\":{\"hoverTooltipEnabled\":true}}");
        }

        public void Dispose()
        {
            // Only the setting is reset; the property id list is left as the constructor set it.
            Configuration<HostSharedSettings>.Instance.SetValue("Experimental.HoverTooltipEnabled", false);
            _host.Ui(() => _host.App.OpenProject(_host.ProjectPath));
        }

        [Fact]
        public void SwitchOnOff_PausesOutsideModelViewsAndResumesInALevelView()
        {
            // A drawing view is not a model view, so selecting the wall here must not bring up a
            // tooltip.
            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Drawing));
            Publish("renga/event/view/changed", "{}");
            Select(10);
            // An absent tooltip cannot be waited for, so a fixed 600 ms pause comes before the
            // null check.
            Thread.Sleep(600);
            Assert.Null(VisibleTooltip());

            _host.Ui(() => _host.App.ActivateView(Renga.ViewType.ViewType_Level));
            Publish("renga/event/view/changed", "{}");
            // Clearing the selection first makes selecting 10 again a real selection change.
            Select();
            Select(10);
            StartHost.WaitFor(() => VisibleTooltip() != null);
        }

        [Fact]
        public void Tooltip_ShowsTheConfiguredPropertiesWithUnitsAndHidesWhenTheCursorMovesAway()
        {
            Select(10);
            StartHost.WaitFor(() => VisibleTooltip() != null);
            // 5000.25 is expected as "5000,3 мм", rounded to one decimal. The comma becomes the
            // current culture's decimal separator and CRLF becomes Environment.NewLine, so the
            // check passes under any culture.
            Assert.Equal("Длина: 5000,3 мм\r\nМарка: С-1".Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace("\r\n", Environment.NewLine),
                VisibleTooltip());

            _host.Ui(() => Cursor.Position = new Point(600, 500));
            StartHost.WaitFor(() => VisibleTooltip() == null);
        }

        [Fact]
        public void Tooltip_NotShownForSeveralObjectsOrAnObjectWithoutTheProperties()
        {
            // Two objects are selected first, then column 11, which has none of the configured
            // properties; neither case may show the tooltip.
            Select(10, 11);
            Select(11);
            Thread.Sleep(600);
            Assert.Null(VisibleTooltip());
        }

        [Fact]
        public void SettingsChanged_OnlyHoverOrUnnamedChangesAreCheckedAgain()
        {
            Select(10);
            StartHost.WaitFor(() => VisibleTooltip() != null);
            // The setting is switched off without any message, so the tooltip stays until a
            // message makes the feature check the settings again.
            Configuration<HostSharedSettings>.Instance.SetValue("Experimental.HoverTooltipEnabled", false);

            // A change that names only another experimental setting is ignored, so the tooltip is
            // still shown.
            Publish("renga/settings/changed", "{\"experimental\":{\"viewCubeEnabled\":true}}");
            Assert.NotNull(VisibleTooltip());

            // An empty payload counts as an unnamed change, so the disabled setting is read and
            // the tooltip hides.
            Publish("renga/settings/changed", "");
            StartHost.WaitFor(() => VisibleTooltip() == null);
        }

        [Fact]
        public void ProjectClosed_HidesTheTooltip()
        {
            Select(10);
            StartHost.WaitFor(() => VisibleTooltip() != null);
            _host.Ui(() => _host.App.CloseProject(true));
            StartHost.WaitFor(() => VisibleTooltip() == null);
        }

        private void Publish(string topic, string payload)
        {
            // The marker is subscribed before anything is published, so its delivery cannot be
            // missed.
            var done = new ManualResetEventSlim();
            Action<Message> marker = m => done.Set();
            _host.Broker.Subscribe("test/hover/done", marker);
            _host.Broker.Publish(new Message(topic, payload));
            _host.Broker.Publish(new Message("test/hover/done", "{}"));
            // Wait returns false after 5000 ms without the marker, which fails the test.
            Assert.True(done.Wait(5000));
            _host.Broker.Unsubscribe("test/hover/done", marker);
        }

        /// <summary>
        /// With no ids the selection is cleared.
        /// </summary>
        private void Select(params int[] ids) => _host.Ui(() => _host.App.Selection.SetSelectedObjects(ids));

        /// <summary>
        /// The text of the shown tooltip window, or null when none is shown
        /// </summary>
        private string VisibleTooltip() => _host.Ui(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.GetType().Name == "FormHoverTooltip" && f.Visible)?.Controls[0].Text);
    }
}
