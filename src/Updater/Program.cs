using System;
using System.Windows.Forms;
using RENBEVIA.Shared;

namespace Updater
{
    /// <summary>
    /// The updater that RENBEVIAUtils.LaunchUpdater starts: "MU" when the user asked for the check,
    /// who is told when there is no update and asked before installing; "AU" for the automatic
    /// check, which installs without asking.
    /// </summary>
    static class Program
    {
        const string caption = "RENBEVIA Update";

        [STAThread]
        static void Main(string[] args)
        {
            bool manual = (args.Length > 0 && args[0] == "MU");
            try
            {
                ServiceMethods serviceMethods = new ServiceMethods();
                serviceMethods.SetupChannel();

                string version = serviceMethods.IsUpdateAvailable(Environment.UserName, Environment.UserDomainName, Environment.MachineName);
                if (version == string.Empty)
                {
                    if (manual)
                    {
                        MessageBox.Show("Your Web Security Agent is up to date.", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                if (manual && MessageBox.Show(string.Format("Version {0} is available. Install it now?", version), caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                if (!serviceMethods.IsUpdateInProgress())
                {
                    serviceMethods.Update();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("The update check failed.\r\n" + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
