/*
 * Builds a WinForms dialog with one labelled text box for each of eight setup values, laid out in
 * a two-column table that grows and shrinks with its contents. The boxes are kept in a dictionary
 * keyed by field name. Each read-only property returns the current text of its box, so the values
 * can still be read after the dialog has closed. OK, or Enter through AcceptButton, sets
 * FormResult to true and then closes. Cancel, Escape through CancelButton, or closing the window
 * leaves FormResult false.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.ApplicationApprovalWorkflow.Setup.CustomActions
{
    /// <summary>
    /// The setup dialog: a labelled text box for each value the installation needs. OK sets
    /// FormResult and closes; Cancel closes with FormResult false.
    /// </summary>
    public class InstallerConfiguration : Form
    {
        /// <summary>
        /// Each property reads a key from this dictionary. The key must match a name in the
        /// constructor's list exactly, or the read throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, TextBox> _fields = new Dictionary<string, TextBox>();

        public InstallerConfiguration()
        {
            Text = "Application Approval Workflow Setup";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            // The order of this list is the order of the layout. With two columns, each label
            // fills the left cell of a row and its text box fills the right cell.
            foreach (var field in new[]
            {
                "ServiceManagerHost", "RunAsSM_Username", "ConfigurationManagerHost", "RunAsUserCM_Username",
                "ConfigurationManagerSite", "OrchestratorHost", "ApplicationCatalogPollFrequency", "ApplicationRequestPollFrequency"
            })
            {
                layout.Controls.Add(new Label { Text = field, AutoSize = true, Anchor = AnchorStyles.Left });
                _fields[field] = new TextBox { Name = field, Width = 240 };
                layout.Controls.Add(_fields[field]);
            }
            var ok = new Button { Name = "OK", Text = "OK" };
            ok.Click += (sender, e) =>
            {
                FormResult = true;
                Close();
            };
            var cancel = new Button { Name = "Cancel", Text = "Cancel" };
            cancel.Click += (sender, e) => Close();
            // The buttons are added after all the fields, so they share the last row, with OK on
            // the left and Cancel on the right.
            layout.Controls.Add(ok);
            layout.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(layout);
        }

        public bool FormResult { get; private set; }

        public string ServiceManagerHost { get { return _fields["ServiceManagerHost"].Text; } }
        public string RunAsSM_Username { get { return _fields["RunAsSM_Username"].Text; } }
        public string ConfigurationManagerHost { get { return _fields["ConfigurationManagerHost"].Text; } }
        public string RunAsUserCM_Username { get { return _fields["RunAsUserCM_Username"].Text; } }
        public string ConfigurationManagerSite { get { return _fields["ConfigurationManagerSite"].Text; } }
        public string OrchestratorHost { get { return _fields["OrchestratorHost"].Text; } }
        public string ApplicationCatalogPollFrequency { get { return _fields["ApplicationCatalogPollFrequency"].Text; } }
        public string ApplicationRequestPollFrequency { get { return _fields["ApplicationRequestPollFrequency"].Text; } }
    }
}
