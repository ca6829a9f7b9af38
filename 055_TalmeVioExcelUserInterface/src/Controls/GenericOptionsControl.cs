using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// This usercontrol creates it's UI from simple types in the supplied object
    /// It can be used stand-alone, or to supplement a report control with part
    /// of its user interface
    /// It filters the properties based on their "Category"
    /// </summary>    
    public partial class GenericOptionsControl : UserControl
    {
        object m_oObject;
        string m_strCategory;

        public GenericOptionsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Update the values in the class object from the UI
        /// </summary>
        public void SaveSettings()
        {
            // Controls are matched to properties by Name, which the Add methods set to the
            // property name. Labels match no property and are skipped.
            PropertyInfo[] oProperties = m_oObject.GetType().GetProperties();
            foreach (Control oControl in flowOptions.Controls)
            {
                PropertyInfo oProperty = oProperties.FirstOrDefault(prop => prop.Name == oControl.Name);
                if (oProperty != null)
                    oProperty.SetValue(m_oObject, GetValue(oControl), null);
            }
        }

        /// <summary>
        /// Util method to get the value from the control
        /// </summary>
        private object GetValue(Control oControl)
        {
            if (oControl is CheckBox)
            {
                return ((CheckBox)oControl).Checked;
            }
            else if (oControl is NumericUpDown)
            {
                // Only int properties get a NumericUpDown, so the decimal is cast back to int.
                return (int)((NumericUpDown)oControl).Value;
            }
            else
            {
                return oControl.Text;
            }
        }

        /// <summary>
        /// Creates the controls for each of the (supported) items in the object
        /// </summary>
        /// <param name="oValue">The object that will receive the values</param>
        /// <param name="strExcludeProperties">A list of properties to not display/edit</param>
        /// <param name="strCategory">Will only show properties with the same category setting</param>
        /// <param name="blnEnforceCategory">True will stop properties that don't have a category setting from being shown</param>
        public void InitGenericOptions(object oValue, string[] strExcludeProperties, string strCategory, bool blnEnforceCategory)
        {
            m_oObject = oValue;
            m_strCategory = strCategory;

            List<string> oExclude = new List<string>();
            oExclude.AddRange(strExcludeProperties);
            // "Xml" is always excluded.
            oExclude.AddRange(new string[] { "Xml" });

            foreach (PropertyInfo oPI in oValue.GetType().GetProperties())
            {
                // The match is on the exact type, so subclasses of CategoryAttribute count as no
                // category. Uncategorised properties appear only when blnEnforceCategory is false.
                CategoryAttribute oCategory = (CategoryAttribute)oPI.GetCustomAttributes(false).FirstOrDefault(cat => cat.GetType() == typeof(CategoryAttribute));
                if (oPI.CanRead && oPI.CanWrite && !oExclude.Contains(oPI.Name) && ((oCategory == null && !blnEnforceCategory) || (oCategory != null && oCategory.Category == strCategory)))
                {
                    object oCurrent = oPI.GetValue(oValue, null);
                    // Only bool, string and int properties get a control; other types are skipped
                    // silently. A checkbox carries its own text, so it gets no label.
                    if (oPI.PropertyType == typeof(bool))
                    {
                        AddCheckbox(oPI.Name, (bool)oCurrent);
                    }

                    if (oPI.PropertyType == typeof(string))
                    {
                        AddLabel(oPI.Name);
                        AddTextBox(oPI.Name, oCurrent == null ? string.Empty : oCurrent.ToString());
                    }

                    if (oPI.PropertyType == typeof(int))
                    {
                        AddLabel(oPI.Name);
                        AddNumControl(oPI.Name, (int)oCurrent);
                    }
                }
            }
        }


        private void AddCheckbox(string strName, bool blnChecked)
        {
            CheckBox chk = new CheckBox();
            chk.AutoSize = true;
            chk.Name = strName;
            // Resource key is the category followed by the property name.
            chk.Text = TextResources.GetString(m_strCategory + strName);
            flowOptions.Controls.Add(chk);
            chk.Checked = blnChecked;
        }

        private void AddNumControl(string strName, int nValue)
        {
            NumericUpDown num = new NumericUpDown();
            num.Name = strName;
            num.Maximum = int.MaxValue;
            num.Minimum = 0;

            // Zero and negative values leave the control at its Minimum of 0.
            if (nValue < decimal.MaxValue && nValue > 0)
                num.Value = nValue;
            flowOptions.Controls.Add(num);
        }

        private void AddTextBox(string strName, string strValue)
        {
            TextBox txt = new TextBox();
            // Fills the remaining client width; the same sum is recomputed on resize.
            txt.Width = ClientSize.Width - Margin.Left - Margin.Right - txt.Left;
            txt.Name = strName;
            txt.Text = strValue;
            // Properties whose name contains "password" in any case are masked.
            txt.UseSystemPasswordChar = strName.ToLower().Contains("password");
            flowOptions.Controls.Add(txt);
        }

        private void AddLabel(string strText)
        {
            Label lbl = new Label();
            lbl.Text = TextResources.GetString(m_strCategory + strText);
            lbl.AutoSize = true;
            flowOptions.Controls.Add(lbl);
        }

        private void GenericOptionsControl_ClientSizeChanged(object sender, EventArgs e)
        {
            foreach (Control oControl in flowOptions.Controls)
            {
                if (oControl is TextBox)
                {
                    oControl.Width = ClientSize.Width - Margin.Left - Margin.Right - oControl.Left;
                }
            }
        }

        internal void Clear()
        {
            flowOptions.Controls.ClearAndDispose();
        }
    }
}
