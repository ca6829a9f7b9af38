using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// A user control that is aware of the containing workbook.
    /// </summary>
    public class BaseUserControl : UserControl, ILocalisableControl
    {
        #region Variable Declarations
        private System.ComponentModel.IContainer components = null;
        #endregion

        /// <summary>
        /// Create an instance of the user control.
        /// </summary>
        public BaseUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static method to allow me to call update form on forms that
        /// do not inherit from BaseForms.
        /// </summary>
        /// <param name="form"></param>
        public static void UpdateForm(Form form)
        {
            // Lets forms that do not derive from BaseForm get the same update.
            BaseForm.UpdateForm(form);
        }

        /// <summary>
        /// Given a list of controls, check if any of the control need replacing.
        /// </summary>
        /// <param name="oControls"></param>
        public static void UpdateControls(Control.ControlCollection oControls)
        {
            BaseForm.UpdateControls(oControls);
        }


        /// <summary>
        /// If additional processing is required when specific control types,
        /// such as menus, are translated then each class can provide its own
        /// handling for these controls.
        /// </summary>
        public virtual void UpdateMenus()
        {
        }


        /// <summary>
        /// Translates a context menu and all its submenus in place.
        /// </summary>
        public static void UpdateMenu(ContextMenuStrip menu)
        {
            UpdateMenu(menu.Items);
        }

        private static void UpdateMenu(IEnumerable items)
        {
            foreach (ToolStripItem mi in items)
            {
                // The item's current text is used as the resource key, so it must hold key text. A
                // second pass would look up the already translated text as a key.
                mi.Text = TextResources.GetString(mi.Text);
                // Recurse so nested drop-down items are translated too.
                if (mi is ToolStripDropDownItem)
                {
                    ToolStripDropDownItem tsddi = (ToolStripDropDownItem)mi;
                    UpdateMenu(tsddi.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Handle localisation on this single control.
        /// </summary>
        void ILocalisableControl.LocaliseControl()
        {
            // This is reachable only through ILocalisableControl. Derived classes hook in by
            // overriding UpdateMenus, which does nothing by default.
            this.UpdateMenus();
        }

        #region UI Designer methods
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless something assigns it; only then is it disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BaseUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BaseUserControl";
            this.Size = new System.Drawing.Size(493, 236);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
