using System.Windows.Forms;

namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// FolderBrowserDialog.UseDescriptionForTitle exists from .NET Core 3.0 on. On .NET Framework 4.8
/// the dialog has no such option, so the property is a no-op here and the description shows as
/// the dialog's text.
/// </summary>
internal static class FolderBrowserDialogCompatibility
{
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}
