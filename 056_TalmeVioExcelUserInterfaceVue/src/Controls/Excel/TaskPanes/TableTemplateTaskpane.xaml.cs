/*
 * Task pane around an embedded table template control. The control is marked as a task pane and
 * its inner browser joins the shared task-pane click handling. SetContext hides the pane for a
 * null table and shows it otherwise, and passes the table on in both cases. Table changes are
 * raised again as UpdateRequested.
 */
using System;
using System.Windows;
using Autofac;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

public partial class TableTemplateTaskpane : TaskPaneControl, IVueTableTemplateTaskpane
{
    

    public TableTemplateTaskpane()
    {
        InitializeComponent();

        _vuecontrol.TableChanged -= _vuecontrol_TableChanged;
        _vuecontrol.TableChanged += _vuecontrol_TableChanged;

        _vuecontrol.IsTaskpane = true;
        SetupTaskPaneBrowser(_vuecontrol._vuecontrol);
    }

    private void _vuecontrol_TableChanged(object sender, EventArgs e)
    {
        UpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    public bool IsHorizontal { get; set; }

    public void Clear()
    {
        SetContext(null);
    }

    public void Dispose()
    {
    }

    public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
    {
        return default(T);
    }

    public void Refresh(Workbook book)
    {

    }

    public void SetContext(Table? table)
    {
        if (table == null)
        {
            // Hidden keeps the pane's layout space, unlike Collapsed.
            Visibility = Visibility.Hidden;
        }
        else
        {
            Visibility = Visibility.Visible;
        }
        // The null table is passed on too, so the control can clear itself.
        _vuecontrol.SetContext(table);
    }

    public event EventHandler UpdateRequested;
}
