namespace ZalviLin.Host;

/// <summary>
/// A window holding ZalviLinControl; the first argument, if any, is the archive it opens on start.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using var form = new Form { Text = "ZalviLin", ClientSize = new Size(1000, 780) };
        form.Controls.Add(new ZalviLinControl(args.FirstOrDefault()) { Dock = DockStyle.Fill });
        Application.Run(form);
    }
}
