using System;
using System.Windows.Forms;

namespace DraroLio
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Application se foloseste inaintea EasyRetailApp: sub Mono prima folosire incarca UIAutomationWinforms,
            // care nu trebuie sa ajunga la ResolveAssembly inainte de CreateConnection.
            Application.EnableVisualStyles();
            EasyRetailApp.Run();
        }
    }
}
