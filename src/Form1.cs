using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace EOBro
{
    /// <summary>
    /// Fenêtre principale : un navigateur sur la page de démarrage (Program.START_FILE).
    /// </summary>
    public class Form1 : Form
    {
        private WebBrowser webBrowser1;

        public Form1()
        {
            webBrowser1 = new WebBrowser();
            webBrowser1.Dock = DockStyle.Fill;
            Controls.Add(webBrowser1);

            // Le titre indique le distributeur détecté par Main (AH, JLB, IL)
            Text = "EOBro - " + Program.DISTRIB;
            ClientSize = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;

            webBrowser1.Navigate(Program.START_FILE);
        }

        // Ajoute une ligne datée au journal d'erreurs
        public static void Debug_Log(string texte)
        {
            File.AppendAllText(Program.ERROR_LOG, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texte + Environment.NewLine);
        }
    }
}
