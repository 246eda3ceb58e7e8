using System.IO;

public class ViewerFormTests
{
    private static readonly string RecentPinsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteViewer", "recent_pins.json");

    [Fact]
    public void StartsWithServerPinAndRecentPins()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecentPinsPath)!);
        File.WriteAllText(RecentPinsPath, "[\"654321\",\"111222\"]");
        try
        {
            using var form = new ViewerForm(new[] { "--server", "ws://127.0.0.1:1/remote-ws", "--pin", "123456" });
            var controls = All(form).ToList();
            Assert.Contains(controls.OfType<TextBox>(), b => b.Text == "ws://127.0.0.1:1/remote-ws");
            var pinBox = Assert.Single(controls.OfType<ComboBox>());
            Assert.Equal("123456", pinBox.Text);
            Assert.Equal(new object[] { "654321", "111222" }, pinBox.Items.Cast<object>());
        }
        finally
        {
            File.Delete(RecentPinsPath);
        }
    }

    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var nested in All(child)) yield return nested;
        }
    }
}
