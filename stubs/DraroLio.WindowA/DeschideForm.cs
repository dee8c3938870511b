// Inlocuitor pentru modulul ferestrei principale DraroLio.WindowA, pe care EasyRetailApp.Start il ruleaza.
// O fereastra simpla; titlul arata data de azi si o suma in cultura pusa de program.
using System;
using System.Windows.Forms;

namespace DraroLio.WindowA
{
    public class DeschideForm : Form
    {
        public DeschideForm()
        {
            Text = "DraroLio - Interfata A - " + DateTime.Today.ToShortDateString() + " - " + 1234.5m.ToString("N2");
        }
    }
}
