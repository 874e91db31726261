// Stand-in for Revit.exe, a CAD host that is not rebuilt here. Run once, it records its own folder as
// InstallationLocation under HKEY_CURRENT_USER\SOFTWARE\Autodesk\Revit\<year>, as Revit's own setup does,
// and ends. Its year is its assembly version's major number plus 2000, like RevitAPI.dll beside it.
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Program
{
    private static void Main()
    {
        var self = Assembly.GetExecutingAssembly();
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Autodesk\Revit\" + (self.GetName().Version.Major + 2000)))
            key.SetValue("InstallationLocation", Path.GetDirectoryName(self.Location));
    }
}
