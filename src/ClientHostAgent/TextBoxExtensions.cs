// TextBox.PlaceholderText solo existe en WinForms de .NET Core 3+: aquí, para net48
internal static class TextBoxExtensions
{
    extension(TextBox box)
    {
        // Muestra el texto de ayuda en gris mientras la caja está vacía
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, AutoSize = true, ForeColor = Color.Gray, BackColor = box.BackColor, Location = new Point(1, 1), Cursor = Cursors.IBeam, Visible = box.TextLength == 0 };
                hint.Click += (_, __) => box.Focus();
                box.TextChanged += (_, __) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }
}
