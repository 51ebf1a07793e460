/*
 * TorviRix starts a window that shows one drop-down list of process priorities. The list's names
 * are read from English.lng in the Languages folder beside the executable.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AbFlexTrans;
using TorviRix.Helper;

namespace TorviRix
{
    static class Program
    {
        /// <summary>
        /// Loads the language file and shows the main window with its priority combo box.
        /// </summary>
        [STAThread]
        static void Main()
        {
            LanguageInfo language = new LanguageInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "English.lng"));
            ComboBox priorities = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
            // These member names must match the columns of the DataTable that
            // GetPrioritiesForComboBox returns. The tests read the same columns as
            // r["LocalizedName"] and r["Priority"].
            priorities.DisplayMember = "LocalizedName";
            priorities.ValueMember = "Priority";
            priorities.DataSource = EnvironmentHelper.GetPrioritiesForComboBox(language);
            Form main = new Form { Text = "TorviRix" };
            main.Controls.Add(priorities);
            Application.EnableVisualStyles();
            Application.Run(main);
        }
    }
}
