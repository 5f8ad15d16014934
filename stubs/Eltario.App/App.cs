// Stand-in for the Eltario desktop app, which is not in this project: it opens a window titled with the app's name that shows its start address, where the real app would show that page.
using System;
using System.IO;
using System.Windows.Forms;

internal static class App
{
    [STAThread]
    private static void Main()
    {
        string[] info = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.info"));
        Form form = new Form();
        form.Text = info[0];
        form.AutoSize = true;
        form.Controls.Add(new Label { Text = info[1], AutoSize = true, UseMnemonic = false, Padding = new Padding(20) });
        Application.Run(form);
    }
}
