/*
 * Builds a two-column table that pairs five process priority classes with their localized display
 * text from the given language, for use in a combo box.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using AbFlexTrans;

namespace TorviRix.Helper
{
    class EnvironmentHelper
    {
        public static DataTable GetPrioritiesForComboBox(LanguageInfo language)
        {
            DataTable dataTable = new DataTable();
            // The Priority column is typed as ProcessPriorityClass, so each row holds the enum
            // value itself rather than its name.
            dataTable.Columns.Add(new DataColumn("Priority", typeof(System.Diagnostics.ProcessPriorityClass)));
            dataTable.Columns.Add(new DataColumn("LocalizedName", typeof(string)));

            // Rows run from High down to Idle, and a table bound in this order lists them that
            // way. RealTime is not offered.
            dataTable.Rows.Add(new object[] { ProcessPriorityClass.High, language.GetEntry("AbCore.TorviRix.Priorities.High") });
            dataTable.Rows.Add(new object[] { ProcessPriorityClass.AboveNormal, language.GetEntry("AbCore.TorviRix.Priorities.AboveNormal") });
            dataTable.Rows.Add(new object[] { ProcessPriorityClass.Normal, language.GetEntry("AbCore.TorviRix.Priorities.Normal") });
            dataTable.Rows.Add(new object[] { ProcessPriorityClass.BelowNormal, language.GetEntry("AbCore.TorviRix.Priorities.BelowNormal") });
            dataTable.Rows.Add(new object[] { ProcessPriorityClass.Idle, language.GetEntry("AbCore.TorviRix.Priorities.Idle") });
            return dataTable;
        }

    }
}
