using System.Windows.Forms;

namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// What the Windows Forms source generator writes for newer .NET, in the form .NET Framework 4.8
/// has: visual styles on and GDI+ text rendering off. (High-DPI mode is set by the manifest there.)
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
