// Stand-in for the add-in's entry class that the installer's manifest names (Program.ClassName).
namespace ArchThermalStudio
{
    public class App
    {
    }
}
