/*
 * Edits a comment frame: setting CommentFrame builds a fresh CommentFrameEditorViewModel around
 * the given frame using the context stored at construction, while reading it returns the frame
 * held by the current view model.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
  /// <summary>
  /// Interaction logic for CommentFrameEditor.xaml
  /// </summary>
  public partial class CommentFrameEditor : Window, ICommentFrameEditor
	{
    private ApplicationContext _ctx;
		public CommentFrameEditor(ApplicationContext ctx)
		{
      InitializeComponent();
      _ctx = ctx;
      this.InitialiseWindow();
		}

    public CommentFrameEditorViewModel ViewModel => DataContext as CommentFrameEditorViewModel;

    public CommentFrameViewModel CommentFrame
    {
      get { return ViewModel.CommentFrame; }
      set
      {
        // Each assignment replaces the whole view model.
        this.InitialiseViewModel(new CommentFrameEditorViewModel(_ctx, value));
      }
    }
  }
}
