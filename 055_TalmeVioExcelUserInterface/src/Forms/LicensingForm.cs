using System.Windows.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Shows the licence status: the licence check's message, this machine's ID and the licence
    /// details. It only reports; nothing here changes or bypasses the check.
    /// </summary>
    public class LicensingForm : Form
    {
        private readonly ListView _details = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true };
        private readonly Label _message = new Label { Dock = DockStyle.Top, Height = 48, AutoEllipsis = true };

        public LicensingForm()
        {
            Text = "Licence status";
            Size = new System.Drawing.Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            _details.Columns.Add("Item", 200);
            _details.Columns.Add("Value", 280);
            Controls.Add(_details);
            Controls.Add(_message);
            var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(close);
            AcceptButton = CancelButton = close;
        }

        public void InitLicenseForm(WorkbookSet wbs)
        {
            var check = wbs.LicenseCheck;
            _message.Text = string.IsNullOrEmpty(check.Message) ? "No licence message." : check.Message;
            _details.Items.Add(new ListViewItem(new[] { "Machine ID", check.GetMachineID() }));
            try
            {
                foreach (var detail in check.GetDetails())
                    _details.Items.Add(new ListViewItem(new[] { detail.Key, detail.Value }));
            }
            catch (System.Exception ex)
            {
                // Without a licence the details cannot be read; the reason is shown instead.
                _details.Items.Add(new ListViewItem(new[] { "Status", ex.Message }));
            }
        }
    }
}
