/*
 * Base wizard window that hosts a welcome info page and lets the user hide it for each wizard.
 * InitWizard stores the workbook set and subscribes to the info page's check events. It then drops
 * the page when the form's Name is already in the user settings' hidden list. The check handlers
 * add or remove that Name, so a later InitWizard on a form with the same Name skips the page.
 */
#region Using directives

using System;
using System.Windows.Forms;
using TalmeVio.Excel.Model;

#endregion

namespace TalmeVio.Excel.UserInterface.Forms.Wizards;

public class WizardForm : BaseForm
{
    private WorkbookSet? m_oWorkbookSet;
    public Wizard.Wizard objWizard;
    private Wizard.WizardPage infoPage;
    public Wizard.InfoPage infoMain;
    private System.ComponentModel.IContainer? components;

    public WizardForm()
    {
        InitializeComponent();
    }
        

    internal void InitWizard(WorkbookSet oWorkbookSet)
    {
        m_oWorkbookSet = oWorkbookSet;
        UpdateControls(Controls);
        infoMain.DoNotShowAgainChecked += infoMain_DoNotShowAgainChecked;
        infoMain.DoNotShowAgainUnchecked += infoMain_DoNotShowAgainUnchecked;
        
        // Keyed by Name, so derived wizards that keep the default "WizardForm" share one entry.
        if (oWorkbookSet.UserSettings.HideWizardInfoPage.Contains(Name))
            objWizard.Pages.Remove(infoPage);
    }

    private void infoMain_DoNotShowAgainUnchecked(object? sender, EventArgs e)
    {
        // Does nothing until InitWizard has supplied the workbook set.
        if (m_oWorkbookSet != null)
        {
            if (m_oWorkbookSet.UserSettings.HideWizardInfoPage.Contains(Name))
                m_oWorkbookSet.UserSettings.HideWizardInfoPage.Remove(Name);
        }
    }

    private void infoMain_DoNotShowAgainChecked(object? sender, EventArgs e)
    {
        if (m_oWorkbookSet != null)
        {
            // The Contains test keeps the name from being added twice if the box is checked again.
            if (m_oWorkbookSet.UserSettings.HideWizardInfoPage.Contains(Name) == false)
                m_oWorkbookSet.UserSettings.HideWizardInfoPage.Add(Name);
        }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        if( disposing )
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardForm));
        objWizard = new Wizard.Wizard();
        infoPage = new Wizard.WizardPage();
        infoMain = new Wizard.InfoPage();
        objWizard.SuspendLayout();
        infoPage.SuspendLayout();
        SuspendLayout();
        // 
        // objWizard
        // 
        objWizard.Controls.Add(infoPage);
        objWizard.Dock = DockStyle.Fill;
        objWizard.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
        objWizard.Location = new System.Drawing.Point(0, 0);
        objWizard.Name = "objWizard";
        objWizard.Pages.AddRange(new Wizard.WizardPage[] {
            infoPage
        });
        objWizard.Size = new System.Drawing.Size(522, 394);
        objWizard.TabIndex = 0;
        // 
        // infoPage
        // 
        infoPage.Controls.Add(infoMain);
        infoPage.Dock = DockStyle.Fill;
        infoPage.IsFinishPage = false;
        infoPage.Location = new System.Drawing.Point(0, 0);
        infoPage.Name = "infoPage";
        infoPage.Size = new System.Drawing.Size(522, 346);
        infoPage.TabIndex = 1;
        // 
        // infoMain
        // 
        infoMain.BackColor = System.Drawing.Color.White;
        infoMain.Dock = DockStyle.Fill;
        infoMain.Image = (System.Drawing.Image)resources.GetObject("infoMain.Image");
        infoMain.Location = new System.Drawing.Point(0, 0);
        infoMain.Name = "infoMain";
        infoMain.PageText = "This wizard enables you to...";
        infoMain.PageTitle = "Welcome to the / Completing the <Title> Wizard";
        infoMain.Size = new System.Drawing.Size(522, 346);
        infoMain.TabIndex = 0;
        // 
        // WizardForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(522, 394);
        Controls.Add(objWizard);
        Name = "WizardForm";
        Text = "WizardForm";
        objWizard.ResumeLayout(false);
        infoPage.ResumeLayout(false);
        ResumeLayout(false);
    }
}
