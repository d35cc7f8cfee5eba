using System;
using System.Windows.Forms;

namespace DalvoFen {
    internal static class Program {
        /// <summary>
        /// "/uninstall [dir]" opens the uninstall wizard for that folder (the recorded one when no
        /// folder is given); anything else opens the install wizard.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            bool uninstall = args.Length > 0 && String.Equals(args[0], "/uninstall", StringComparison.OrdinalIgnoreCase);
            Application.Run(uninstall ? new SetupForm(SetupMode.Uninstall, args.Length > 1 ? args[1] : null) : new SetupForm(SetupMode.Install, null));
        }
    }
}
