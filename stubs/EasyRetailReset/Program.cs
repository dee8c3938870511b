// Inlocuitor pentru EasyRetailReset.exe, pe care EasyRetailApp.OpenApp il porneste dupa o legatura pierduta
// cu baza de date: porneste din nou DraroLio.exe din folderul sau si se termina.
// OpenApp il porneste cu o cale Windows ("folder\EasyRetailReset.exe"), asa ca '\' se citeste ca separator.
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace EasyRetailReset
{
    internal static class Program
    {
        private static void Main()
        {
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar));
            Process.Start(Path.Combine(folder, "DraroLio.exe"));
        }
    }
}
