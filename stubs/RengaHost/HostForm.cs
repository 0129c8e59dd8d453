// Stand-in for the host's window: the buttons of the panels the plug-in filled, its context-menu
// items, the project's objects (selecting rows sets the host selection), the opening of another
// project file (the host's File > Open) and the message boxes.
using System.Drawing;
using System.Windows.Forms;

namespace RengaHost
{
    internal sealed class HostForm : Form
    {
        private readonly Renga.ApplicationClass _app;
        private readonly Renga.UIClass _ui;
        private readonly FlowLayoutPanel _commands;
        private readonly ListView _objects;
        private readonly ListView _messages;

        public HostForm(Renga.ApplicationClass app)
        {
            _app = app;
            _ui = (Renga.UIClass)app.UI;
            Text = "RengaHost - " + (app.HasProject() ? app.Project.FilePath : "(no project)");
            Size = new Size(1200, 750);

            _commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            // One row per panel extension, naming every place the plug-in put it.
            var placed = _ui.PrimaryPanel.Select(p => (Panel: p, Place: "Primary panel"))
                .Concat(_ui.ActionsPanels.Select(a => (a.Panel, Place: "Actions panel " + a.View.ToString().Replace("ViewType_", ""))));
            foreach (var group in placed.GroupBy(x => x.Panel))
                AddRow(string.Join(", ", group.Select(x => x.Place)), group.Key.Buttons);
            foreach (var menu in _ui.ContextMenus)
            {
                AddLabel($"Context menu {menu.View.ToString().Replace("ViewType_", "")}, {menu.ShowCase.ToString().Replace("ContextMenuShowCase_", "")}", true);
                foreach (var node in menu.Menu.Nodes)
                    AddRow(node.DisplayName, node.Actions, false);
            }

            _objects = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            _objects.Columns.Add("Id", 60);
            _objects.Columns.Add("Name", 220);
            _objects.Columns.Add("Type", 160);
            _objects.SelectedIndexChanged += (s, e) =>
                _app.Selection.SetSelectedObjects(_objects.SelectedItems.Cast<ListViewItem>().Select(i => (int)i.Tag).ToArray());
            var refresh = new Button { Text = "Refresh", Dock = DockStyle.Top };
            refresh.Click += (s, e) => FillObjects();
            // The active view, as the host's view tabs choose it
            var view = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            view.Items.AddRange(Enum.GetNames(typeof(Renga.ViewType)));
            view.SelectedItem = _app.ActiveView?.Type.ToString();
            view.SelectedIndexChanged += (s, e) => _app.ActivateView((Renga.ViewType)Enum.Parse(typeof(Renga.ViewType), (string)view.SelectedItem));
            FillObjects();
            // Another project file, as the host's File > Open: the open project closes, the chosen one opens
            var open = new Button { Text = "Open project...", Dock = DockStyle.Top };
            open.Click += (s, e) =>
            {
                using var dialog = new OpenFileDialog { Filter = "Project files (*.json)|*.json" };
                if (dialog.ShowDialog(this) != DialogResult.OK || _app.OpenProject(dialog.FileName) != 0) return;
                Text = "RengaHost - " + _app.Project.FilePath;
                view.SelectedItem = _app.ActiveView.Type.ToString();
                FillObjects();
            };

            _messages = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            _messages.Columns.Add("Icon", 70);
            _messages.Columns.Add("Title", 160);
            _messages.Columns.Add("Text", 500);
            _ui.MessageShown += OnMessageShown;
            foreach (var m in _ui.Messages)
                AddMessage(m);
            FormClosed += (s, e) => _ui.MessageShown -= OnMessageShown;
            // The application's Quit closes the host
            Renga.ApplicationClass.QuitRequested += (s, e) => BeginInvoke(new Action(Close));

            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            right.Panel1.Controls.Add(Group("Project objects", _objects, refresh, view, open));
            right.Panel2.Controls.Add(Group("Message boxes", _messages));
            var main = new SplitContainer { Dock = DockStyle.Fill };
            main.Panel1.Controls.Add(Group("Panels and context menus", _commands));
            main.Panel2.Controls.Add(right);
            Controls.Add(main);
            // The splitters are placed once the window has its size.
            Load += (s, e) => { main.SplitterDistance = 440; right.SplitterDistance = 330; };
        }

        private static GroupBox Group(string title, params Control[] controls)
        {
            var box = new GroupBox { Text = title, Dock = DockStyle.Fill };
            box.Controls.AddRange(controls);
            return box;
        }

        private void AddLabel(string text, bool bold)
        {
            _commands.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(3, 8, 3, 0),
                Font = new Font(Font, bold ? FontStyle.Bold : FontStyle.Regular)
            });
        }

        private void AddRow(string title, IEnumerable<Renga.ActionClass> actions, bool bold = true)
        {
            AddLabel(title, bold);
            var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(400, 0) };
            foreach (var action in actions)
                row.Controls.Add(ActionButton(action));
            _commands.Controls.Add(row);
        }

        private Button ActionButton(Renga.ActionClass action)
        {
            var button = new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
            void Show()
            {
                button.Text = action.DisplayName;
                var image = (action.Icon as Renga.ImageClass)?.ToImage();
                button.Image = image == null ? null : new Bitmap(image, 24, 24);
            }
            Show();
            action.Changed += (s, e) => OnUi(Show);
            button.Click += (s, e) => action.Trigger();
            return button;
        }

        private void FillObjects()
        {
            _objects.Items.Clear();
            if (!_app.HasProject()) return;
            var typeNames = typeof(Renga.ObjectTypes).GetFields().ToDictionary(f => (Guid)f.GetValue(null), f => f.Name);
            var objects = _app.Project.Model.GetObjects();
            for (var i = 0; i < objects.Count; i++)
            {
                var o = objects.GetByIndex(i);
                var type = typeNames.TryGetValue(o.ObjectType, out var name) ? name : o.ObjectType.ToString();
                _objects.Items.Add(new ListViewItem(new[] { o.Id.ToString(), o.Name, type }) { Tag = o.Id });
            }
        }

        private void OnMessageShown((Renga.MessageIcon Icon, string Title, string Text) message) => OnUi(() => AddMessage(message));

        private void AddMessage((Renga.MessageIcon Icon, string Title, string Text) message)
        {
            _messages.Items.Add(new ListViewItem(new[] { message.Icon.ToString().Replace("MessageIcon_", ""), message.Title, message.Text }));
        }

        // Plug-ins may call the host from any thread; the window changes on its own.
        private void OnUi(Action change)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired) BeginInvoke(change);
            else change();
        }
    }
}
