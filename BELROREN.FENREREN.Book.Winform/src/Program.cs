/*
 * Starts the client: shows the install-type chooser until GlobalData.Settings.InstallType is set,
 * then runs the form built by CreateMainForm.
 */
using System;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 未选择安装类型时先选择
            while (string.IsNullOrEmpty(GlobalData.Settings.InstallType))
            {
                new ChooseType().ShowDialog();
            }

            Application.Run(CreateMainForm());
        }

        /// <summary>
        /// Pad 安装全屏运行主窗口，PC 安装照常
        /// </summary>
        public static MainForm CreateMainForm()
        {
            var mainForm = new MainForm();

            if (GlobalData.Settings.InstallType == "Pad")
            {
                // BeginInvoke queues FullScreen to run after the Shown handler returns, once the
                // form is on screen.
                mainForm.Shown += (sender, e) => mainForm.BeginInvoke(new Action(mainForm.FullScreen));
            }

            return mainForm;
        }
    }
}
