using System.Windows.Forms;
using Link.Windows;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The service host mode runs without any window.
        if (AmneziaService.RunServiceHost(args)) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
