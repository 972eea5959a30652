using System;
using System.Windows.Forms;

namespace DALRITRO.Client.Tools.CollectLog
{
    static class Program
    {
        /// <summary>
        /// CollectLog &lt;output folder&gt; &lt;archive name&gt; [dump]: collects the logs into the archive,
        /// with a memory dump of the core client when "dump" is given. Exits 0 when the archive
        /// was made.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CollectLog <output folder> <archive name> [dump]");
                return 2;
            }

            Application.EnableVisualStyles();
            using (FrmProgress form = new FrmProgress(args[0], args.Length > 2 && args[2] == "dump", args[1]))
            {
                return form.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
        }
    }
}
