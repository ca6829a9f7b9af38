using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls.Wizard
{
    /// <summary>
    /// One choice of a WizardOptions step: Value is the resource key of its caption (and what SelectedItem returns),
    /// Description the resource key of the text shown below the choices.
    /// </summary>
    public class WizardOptionItem
    {
        public WizardOptionItem(string value, string description)
        {
            Value = value;
            Description = description;
        }

        public string Value { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>The choices of a WizardOptions step; every change raises CollectionChanged.</summary>
    public class WizardOptionItemCollection : Collection<WizardOptionItem>
    {
        public event EventHandler CollectionChanged;

        protected override void InsertItem(int index, WizardOptionItem item) { base.InsertItem(index, item); OnCollectionChanged(); }
        protected override void SetItem(int index, WizardOptionItem item) { base.SetItem(index, item); OnCollectionChanged(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); OnCollectionChanged(); }
        protected override void ClearItems() { base.ClearItems(); OnCollectionChanged(); }

        private void OnCollectionChanged()
        {
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The radio button showing one WizardOptionItem, captioned from its Value's resource.</summary>
    public class WizardOptionRadioButton : RadioButton
    {
        public WizardOptionRadioButton(WizardOptionItem item)
        {
            Item = item;
            Text = TextResources.GetString(item.Value);
        }

        public WizardOptionItem Item { get; private set; }
    }
}
