/*
 * Asks which install type to use, with PC preselected, and on confirmation stores "Pad" or "PC" as
 * InstallType in the user settings file, then closes.
 */
using System;
using System.Windows.Forms;
using BELROREN.FENREREN.Book.Winform.Utils;

namespace BELROREN.FENREREN.Book.Winform
{
    public partial class ChooseType : Form
    { 
        public ChooseType()
        {
            InitializeComponent();
            radPC.Checked = true;
        }

        private void btnSure_Click(object sender, EventArgs e)
        {
            var settings = GlobalData.Settings;
            settings.InstallType = radPad.Checked ? "Pad" : "PC";
            GlobalData.SaveSetting(settings);
            Close();
        }
    }
}
