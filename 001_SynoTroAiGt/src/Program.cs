using System.Windows.Forms;

namespace SynoTro.Ai.Gt;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(smoke: args.Contains("--smoke")));
    }
}
