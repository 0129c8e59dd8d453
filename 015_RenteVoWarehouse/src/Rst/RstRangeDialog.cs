/*
 * Shows a modal WinForms dialog with one numeric editor per range parameter and returns the
 * entered values keyed by parameter name, as invariant-culture strings. A null or empty list
 * returns an empty dictionary without showing the dialog, and Cancel returns null, so callers can
 * tell "nothing to ask" apart from "cancelled".
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RenteVo.Warehouse.Rst;

public static class RstRangeDialog {
    public static Dictionary<string, string>? AskValues(IReadOnlyList<RstVariantValue> rangeParams) {
        if (rangeParams is null || rangeParams.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        // The height grows 32 pixels per parameter over a 90-pixel base, matching the rows: the
        // header in row 0, editors in rows 1 to n, and buttons in row n+1.
        using var dialog = new Form {
            Text = "Параметры стиля",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Font,
            ClientSize = new Size(420, 90 + rangeParams.Count * 32)
        };

        var panel = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = rangeParams.Count + 2,
            Padding = new Padding(12)
        };

        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        var header = new Label {
            Text = "Укажите значения параметров с диапазоном:",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        panel.Controls.Add(header, 0, 0);
        panel.SetColumnSpan(header, 2);

        var editors = new Dictionary<string, NumericUpDown>(StringComparer.OrdinalIgnoreCase);
        var row = 1;
        foreach (RstVariantValue param in rangeParams)
        {
            // Missing metadata gives a range of 0 to double.MaxValue with step 1. A non-positive
            // step becomes 1 so the spinner can move.
            double min = param.ValueMeta?.Min ?? 0;
            double max = param.ValueMeta?.Max ?? double.MaxValue;
            double step = param.ValueMeta?.Step ?? 1;
            if (step <= 0)
            {
                step = 1;
            }

            var label = new Label {
                Text = $"{param.ParameterName} ({Fmt(min)} – {Fmt(max)})",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 6, 0)
            };

            // Value is assigned after the bounds and starts at the minimum, so it is checked
            // against the new range.
            var numeric = new NumericUpDown {
                Minimum = ToDecimal(min),
                Maximum = ToDecimal(max),
                Increment = ToDecimal(step),
                DecimalPlaces = DecimalPlacesFor(step),
                Value = ToDecimal(min),
                Anchor = AnchorStyles.Right | AnchorStyles.Left
            };

            editors[param.ParameterName] = numeric;
            panel.Controls.Add(label, 0, row);
            panel.Controls.Add(numeric, 1, row);
            row++;
        }

        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 0)
        };

        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
        // With right-to-left flow, Cancel is added first and sits at the far right, with OK to its
        // left.
        var ok = new Button { Text = "ОК", DialogResult = DialogResult.OK };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        panel.Controls.Add(buttons, 0, row);
        panel.SetColumnSpan(buttons, 2);

        dialog.Controls.Add(panel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return null;
        }

        // Invariant formatting returns 2.5 as "2.5" whatever the user's locale.
        return editors.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Value.ToString(CultureInfo.InvariantCulture),
            StringComparer.OrdinalIgnoreCase);
    }

    private static string Fmt(double d) {
        return d.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clamps to the decimal range, because casting an out-of-range double such as double.MaxValue
    /// throws OverflowException.
    /// </summary>
    private static decimal ToDecimal(double d) {
        if (d >= (double)decimal.MaxValue)
        {
            return decimal.MaxValue;
        }

        if (d <= (double)decimal.MinValue)
        {
            return decimal.MinValue;
        }

        return (decimal)d;
    }

    /// <summary>
    /// Counts how many times the step is multiplied by 10 to reach 1, capped at 6. Step 0.1 gives 1
    /// place, 0.01 gives 2, and any step of 1 or more gives 0.
    /// </summary>
    private static int DecimalPlacesFor(double step) {
        if (step >= 1)
        {
            return 0;
        }

        var decimals = 0;
        while (step < 1 && decimals < 6)
        {
            step *= 10;
            decimals++;
        }

        return decimals;
    }
}
