/*
 * Runs the updater and then a message loop with no main form, only when CheckUpdateStatus reports
 * a new version; otherwise Main returns at once.
 */
using System;
using System.Windows.Forms;

namespace gdwzcx
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点：有新版本时启动更新器
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (CheckUpdateStatus.GetNewVesionStatus())
            {
                new CheckUpdateStatus().UpdaterStart();
                Application.Run();
            }
        }
    }
}
