using System.Text.Json.Nodes;

namespace Evtarix;

/// <summary>At the plan's device limit: pick a device to replace with this one.</summary>
public class ReplaceDeviceForm : Form
{
    private readonly ListBox _list = new();
    private readonly JsonArray _devices;

    public string? ChosenId { get; private set; }

    public ReplaceDeviceForm(string message, JsonArray devices)
    {
        _devices = devices;
        Text = "Replace a device";
        ClientSize = new Size(360, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.F(10f);

        var label = new Label { Text = message + " Choose one to replace with this device." };
        Theme.Style(label, Theme.F(10f), Theme.Text, ContentAlignment.TopLeft);
        label.SetBounds(16, 14, 328, 60);

        _list.SetBounds(16, 80, 328, 150);
        _list.BackColor = Theme.Card;
        _list.ForeColor = Theme.Text;
        foreach (var d in devices) _list.Items.Add(d?["name"]?.ToString() ?? "");
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;

        var ok = new PillButton { Text = "Replace", DialogResult = DialogResult.OK };
        ok.SetBounds(16, 244, 156, 40);
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        cancel.SetBounds(188, 244, 156, 40);

        Controls.AddRange(new Control[] { label, _list, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK && _list.SelectedIndex >= 0)
            ChosenId = _devices[_list.SelectedIndex]?["id"]?.ToString();
        base.OnFormClosing(e);
    }
}
