/*
 * Connects the import control to the host's tab framework. If building the control throws, the
 * error is logged and the tab shows a read-only panel with the exception text instead. `LoadData`
 * refreshes the control each time the tab is selected. It returns true even when the refresh fails
 * or the crash panel is showing.
 */
using System;
using System.Windows.Forms;
using InvoiceAI.Presentation.Shared;
using InvoiceAI.Localization;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Presentation.Import
{
    public sealed class InvoiceImportTabPage : TabPageBase
    {
        public override UserControl CreateControl()
        {
            try { return new InvoiceImportControl(); }
            catch (Exception ex)
            {
                AppLog.Error("Import", "InvoiceImportTabPage.CreateControl", ex);
                // The crash panel is not an `InvoiceImportControl`, so `LoadData` skips the
                // refresh for it.
                return BuildCrashControl(ex);
            }
        }

        public override bool LoadData(UserControl control)
        {
            if (control is InvoiceImportControl c)
            {
                try { c.RefreshForTabSelected(); }
                catch (Exception ex) { AppLog.Error("Import", "InvoiceImportTabPage.LoadData", ex); }
            }
            return true;
        }

        public override string GetTabPageName() => Strings.Get("Nav_ImportTabTitle");
        /// <summary>
        /// The id is a fixed literal, while the visible names come from localized strings.
        /// </summary>
        public override string GetTabPageId() => "InvoiceAI.InvoiceImportTab";
        public override string TabBaseName => Strings.Get("Nav_ImportTabTitle");

        private static UserControl BuildCrashControl(Exception ex)
        {
            var panel = new UserControl { Dock = DockStyle.Fill };
            var text = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill, Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9f),
                Text = "Invoice AI: " + ex
            };
            panel.Controls.Add(text);
            return panel;
        }
    }
}
