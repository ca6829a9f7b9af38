/*
 * Drops down a checked ListView instead of a list and shows the checked captions, comma-separated,
 * as the combo text. Every check raises SelectedItemsChangedWhileOpen at once.
 * SelectedItemsChanged and the text refresh wait until the drop-down closes, and then happen only
 * if something was checked or unchecked during that opening.
 */
using System;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class CheckBoxComboBox : ContainerComboBox
    {
        /// <summary>
        /// Set by any check change and reset on each open and close, so a close with no changes
        /// raises nothing.
        /// </summary>
        private bool _checksWhileOpen;

        public CheckBoxComboBox()
        {

            ContainerDropDownOpened += CheckBoxComboBox_ContainerDropDownOpened;
            ContainerDropDownClosed += CheckBoxComboBox_ContainerDropDownClosed;
            _checksWhileOpen = false;
        }

        protected override Control CreateContainedControl()
        {
            var lv = new ListView();

            lv.CheckBoxes = true;
            lv.View = System.Windows.Forms.View.Details;
            // A single header-less column, wide enough that captions are not clipped.
            lv.Columns.Add("Caption", 1000);
            lv.HeaderStyle = ColumnHeaderStyle.None;
            lv.AllowColumnReorder = false;

            lv.ItemChecked += lv_ItemChecked;

            return lv;
        }

        protected override bool GetDefaultAllowTyping()
        {
            return false;
        }

        public event EventHandler SelectedItemsChanged;
        public event EventHandler SelectedItemsChangedWhileOpen;

        protected void OnSelectedItemsChanged()
        {
            SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnSelectedItemsChangedWhileOpen()
        {
            SelectedItemsChangedWhileOpen?.Invoke(this, EventArgs.Empty);
        }

        private void CheckBoxComboBox_ContainerDropDownOpened(object sender, EventArgs e)
        {
            _checksWhileOpen = false;
        }

        private void CheckBoxComboBox_ContainerDropDownClosed(object sender, EventArgs e)
        {
            if (_checksWhileOpen)
            {
                UpdateText();
                OnSelectedItemsChanged();
            }
            _checksWhileOpen = false;
        }

        public void UpdateText()
        {
            string txt = "";
            string sep = "";
            // Joins captions in CheckedItems order: for checked "A" and "B" the text is "A, B",
            // and with nothing checked it is empty.
            foreach (ListViewItem av in ListView.CheckedItems)
            {
                txt += sep + av.Text;
                sep = ", ";
            }

            Text = txt;
        }

        private void lv_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            _checksWhileOpen = true;
            OnSelectedItemsChangedWhileOpen();
        }

        /// <summary>
        /// Null if the contained control is not a ListView.
        /// </summary>
        public ListView ListView => ContainedControl as ListView;
    }
}
