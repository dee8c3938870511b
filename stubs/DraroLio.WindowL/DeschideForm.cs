// Inlocuitor pentru modulul de logare DraroLio.WindowL, pe care EasyRetailApp.Login il incarca din file_buffer/.
// Un dialog cu un camp pentru codul interfetei: OK (sau Enter) intoarce codul, Cancel intoarce "".
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio
{
    public class DeschideForm : Form
    {
        private readonly TextBox cod = new TextBox { Location = new Point(130, 14), Width = 60 };

        public DeschideForm()
        {
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(30, 50) };
            var renunta = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(120, 50) };
            Text = "Logare DraroLio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(230, 90);
            Controls.AddRange(new Control[] { new Label { Text = "Cod interfata:", Location = new Point(20, 17), AutoSize = true }, cod, ok, renunta });
            AcceptButton = ok;
            CancelButton = renunta;
            ActiveControl = cod;
        }

        public string Login(object owner, string server)
        {
            return ShowDialog() == DialogResult.OK ? cod.Text.Trim() : string.Empty;
        }
    }
}
