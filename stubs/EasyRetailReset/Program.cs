// Inlocuitor pentru EasyRetailReset.exe, pe care EasyRetailApp.OpenApp il porneste dupa o legatura pierduta
// cu baza de date: porneste din nou DraroLio.exe din folderul sau si se termina.
using System;
using System.Diagnostics;
using System.IO;

namespace EasyRetailReset
{
    internal static class Program
    {
        private static void Main()
        {
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraroLio.exe"));
        }
    }
}
