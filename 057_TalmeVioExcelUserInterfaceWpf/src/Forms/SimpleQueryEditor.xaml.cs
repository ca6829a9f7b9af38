/*
 * Edits a SQL query whose syntax highlighting and view model depend on the query's relational
 * connection type. The constructor only stores the context; SetQuery picks the highlighter dialect
 * for the sql element, builds the matching view model with the query and installs it, so ViewModel
 * and QueryViewModel stay null until then.
 */
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using XceedSyntaxHighlighter = TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox.SyntaxHighlighter;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for SimpleQueryEditor.xaml
    /// </summary>
    public partial class SimpleQueryEditor : Window, ISimpleQueryEditor
    {
        ApplicationContext _ctx;

        public SimpleQueryEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
        }

        public SerialisableObjectViewModelBase ViewModel
        {
            get
            {
                return DataContext as SerialisableObjectViewModelBase;
            }
        }

        /// <summary>
        /// Null unless the installed view model implements ISimpleQueryViewModel.
        /// </summary>
        ISimpleQueryViewModel QueryViewModel
        {
            get
            {
                return ViewModel as ISimpleQueryViewModel;
            }
        }

        public void SetQuery(SqlQuery query)
        {
            // The query and its RelationalConnection must be non-null, as the switch reads the
            // connection type directly.
            switch (query.RelationalConnection.Type)
            {
                case RelationalConnectionType.GoogleBigQuery:
                   XceedSyntaxHighlighter.BigQuery(sql);
                    var vm = new BigQueryViewModel(_ctx);
                    vm.Query = query;
                    // Installed after Query is set, so the window receives a view model that
                    // already carries the query.
                    WindowBase.InitialiseWindow(this, vm);
                    break;
                            
                case RelationalConnectionType.Salesforce:
                    XceedSyntaxHighlighter.SalesforceSoql(sql);
                    var s = new SoqlQueryViewModel(_ctx);
                    s.Query = query;
                    WindowBase.InitialiseWindow(this, s);
                    break;
            }
        }
    }
}
