/*
 * Edits a comment frame's source and connection in a dialog. It works directly on the CommentFrame
 * model that it shares with the CommentFrameViewModel passed in. The source is either a worksheet
 * range, reported back through the RangeViewModel callback, or an object found by
 * CubeCommentController, whose Guid is written into ReportGuid. UseRange and UseObject are two
 * views of one flag that chooses between the two. AcceptEdit clears whichever source was not
 * chosen, stores the selected connection's ID, and then accepts the edit on both this object and
 * the frame view model.
 */
using TalmeVio.Extensions;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Data;
using System.Windows;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

#nullable enable
namespace TalmeVio.ViewModel
{
    public class CommentFrameEditorViewModel : SerialisableObjectViewModelBase
    {
        #region Member Variables
        private CubeCommentController _controller;
        private ConnectionViewModelBase? _connection;
        private RangeViewModel _sourceRange;
        private IGuidObject _sourceobject;
        private bool _useRange;
        private CommentFrame _commentFrame;
        #endregion
        public override string HelpUrl => "https://help.example/comment-frames";

        public CommentFrameEditorViewModel(ApplicationContext ctx, CommentFrameViewModel framevm) : base(ctx)
        {
            var cf = framevm.CommentFrame;
            // The editor and the frame view model hold the same CommentFrame instance, so every
            // setter here writes straight into the model the frame displays. This assignment must
            // come before the ConnectionID lookup at the end of the constructor, which reads it.
            EditingObject = _commentFrame = cf;
            CommentFrame = framevm;
            SourceRange = new RangeViewModel(ctx, cf.SourceRange, false, (rng) => OnSourceRange(rng));
            // A frame that already has a source range opens with the range option selected;
            // otherwise the object option is selected.
            UseRange = cf.SourceRange != null;
            _controller = new CubeCommentController(DataEngine, Workbook);
            // The controller reports the frame's current source object through this callback, and
            // assigning SourceObject also rewrites ReportGuid from that object's Guid.
            _controller.ForCommentFrameSource(cf, (o) => SourceObject = o);

            Connections = new ObservableCollection<ConnectionViewModelBase>(_ctx.Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(_ctx, c)));
            // Preselects the workbook connection whose Id equals the frame's stored ConnectionID.
            // With no match Connection stays null, which blocks AcceptEdit while the range option
            // is chosen.
            Connection = Connections.FirstOrDefault(c => (c.Connection as Connection)!.Id == ConnectionID);
        }

        public ObservableCollection<ConnectionViewModelBase> Connections { get; private set; }

        public ConnectionViewModelBase? Connection
        {
            get => _connection;
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    OnPropertyChanged(nameof(Connection));
                }
            }
        }
        
        public override void AcceptEdit()
        {
            // Can't accept an edit if we're using a range and no connection is selected
            if (UseRange && Connection == null)
            {
                FormExtensions.MessageBox(TextResources.GetString("CommentFrameConnectionMissing"));
                return;
            }
            
            // UseObject is the negation of UseRange, so exactly one branch runs and the frame is
            // left with a single kind of source.
            if (UseObject)
                _commentFrame.SourceRange = null;
            else if (UseRange)
                _commentFrame.ReportGuid = Guid.Empty;

            if (Connection != null)
                _commentFrame.ConnectionID = Connection!.ConnectionID!.Value;
            
            // The base accepts this editor's edit first, then the frame view model runs its own
            // AcceptEdit, which stores the hour limit.
            base.AcceptEdit();
            CommentFrame.AcceptEdit();
        }

        public override void CancelEdit()
        {
            base.CancelEdit();
            CommentFrame.CancelEdit();
        }

        /// <summary>
        /// A null range only clears SourceRange and leaves the option choice unchanged; a non-null
        /// range also switches the editor to the range option.
        /// </summary>
        private void OnSourceRange(Range rng)
        {
            _commentFrame.SourceRange = rng;
            if (rng != null)
                UseRange = true;
        }

        public RangeViewModel SourceRange
        {
            get => _sourceRange;
            set { if (_sourceRange != value) { _sourceRange = value; OnPropertyChanged(nameof(SourceRange)); } }
        }

        public IGuidObject SourceObject
        {
            get => _sourceobject;
            set
            {
                if (_sourceobject != value)
                {
                    _sourceobject = value;
                    _commentFrame.ReportGuid = _sourceobject.Guid;
                    OnPropertyChanged(nameof(SourceObject));
                }
            }
        }

        public bool UseObject
        {
            get => !_useRange;
            // Stores the inverse of the value, so setting UseObject to true sets the backing flag
            // to false. Both names are raised because each is derived from that one field.
            set { var x = !value; if (_useRange != x) { _useRange = x; OnPropertyChanged(nameof(UseObject)); OnPropertyChanged(nameof(UseRange)); } }
        }

        public bool UseRange
        {
            get => _useRange;
            set { if (_useRange != value) { _useRange = value; OnPropertyChanged(nameof(UseRange)); OnPropertyChanged(nameof(UseObject)); } }
        }

        public bool ExactMatch
        {
            get => _commentFrame.ExactMatch;
            set { if (ExactMatch != value) { _commentFrame.ExactMatch = value; OnPropertyChanged(nameof(ExactMatch)); } }
        }

        public int ConnectionID
        {
            get => _commentFrame.ConnectionID;
            set {
                if (ConnectionID != value)
                {
                    _commentFrame.ConnectionID = value;
                    OnPropertyChanged(nameof(ConnectionID));
                }
            }
        }

        public CommentFrameViewModel CommentFrame { get; private set; }
    }
}
