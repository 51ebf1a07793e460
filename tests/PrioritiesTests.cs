/*
 * PrioritiesTests checks the priority table TorviRix binds to its combo box. The rows must run
 * from High to Idle, each with the English name from the language file, and a null language must
 * throw.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AbFlexTrans;
using TorviRix.Helper;
using Xunit;

namespace Tests
{
    public class PrioritiesTests
    {
        [Fact]
        public void PrioritiesRunFromHighToIdleWithTheirLocalizedNames()
        {
            var language = new LanguageInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", "English.lng"));

            DataTable table = EnvironmentHelper.GetPrioritiesForComboBox(language);

            // The order is fixed from highest to lowest priority, and the Priority column holds
            // ProcessPriorityClass values.
            Assert.Equal(new[] { ProcessPriorityClass.High, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.Normal, ProcessPriorityClass.BelowNormal, ProcessPriorityClass.Idle },
                table.Rows.Cast<DataRow>().Select(r => (ProcessPriorityClass)r["Priority"]).ToArray());
            // The names come from English.lng in the Languages folder beside the test binaries.
            Assert.Equal(new[] { "High", "Above normal", "Normal", "Below normal", "Idle" },
                table.Rows.Cast<DataRow>().Select(r => (string)r["LocalizedName"]));
        }

        [Fact]
        public void NullLanguageThrows()
        {
            // No null check runs first, so the language is used and a NullReferenceException
            // follows.
            Assert.Throws<NullReferenceException>(() => EnvironmentHelper.GetPrioritiesForComboBox(null));
        }
    }
}
