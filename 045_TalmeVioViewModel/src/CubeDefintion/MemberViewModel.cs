/*
 * Backs a dialog that either creates a new member or moves an existing one within a hierarchy,
 * placing it under, before or after a chosen relative member. InitForCreate or InitForMove must
 * run first: each sets its mode flag, reads the hierarchy unique name that limits the pick dialogs
 * and builds the two pick commands. Setting a member unique name, typed or picked, also fetches
 * that member's caption through DataEngine. AcceptEdit checks the caption and relative member,
 * then calls CreateMember or MoveMember, which turn InsertPosition into DataEngine calls.
 */
using System;
using System.Windows.Input;
using TalmeVio.Data;
using  TalmeVio.ViewModel.Forms;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.ViewModel.CubeDefintion
{
    public class MemberViewModel : ViewModelBase
    {
        public enum InsertPositions
        {
            Under,
            Before,
            After
        }

        public MemberViewModel(ApplicationContext ctx, Connection conn) : base(ctx)
        {
            // need to be able to load the member properties from the unique name
            _conn = conn;
        }

        /// <summary>
        /// Sets up create mode around the relative member, whose hierarchy becomes the new member's
        /// hierarchy.
        /// </summary>
        public void InitForCreate(string memberRelativeTo)
        {
            _isCreating = true;

            InsertRelativeTo = memberRelativeTo;

            _hier = DataEngine.GetMemberProp(_conn, InsertRelativeTo, "HIERARCHY_UNIQUE_NAME");

            PickRelatedMember = new RelayCommand(_ => OnPickSelectedMember());
            PickCopyMember = new RelayCommand(_ => OnPickCopyMember());

            // The number added is always 1, so every new member starts with the same default
            // caption.
            Caption = this.GetString("sessCalcUntitledPrefix") + 1;
        }

        /// <summary>
        /// Sets up move mode for memberUN, taking its hierarchy and caption; the relative member
        /// starts empty, so AcceptEdit refuses until one is picked.
        /// </summary>
        public void InitForMove(string memberUN)
        {
            _isMoving = true;

            _editingMemberUniqueName = memberUN;

            // get some initial values
            _hier = DataEngine.GetMemberProp(_conn, _editingMemberUniqueName, "HIERARCHY_UNIQUE_NAME");

            PickRelatedMember = new RelayCommand(_ => OnPickSelectedMember());
            PickCopyMember = new RelayCommand(_ => OnPickCopyMember());

            Caption = DataEngine.GetMemberProp(_conn, _editingMemberUniqueName, "MEMBER_CAPTION");
        }

        public InsertPositions InsertPosition
        {
            get => _insertPosition;
            set
            {
                // All three Is* flags are announced so that radio-style bindings stay in step with
                // the single stored position.
                if (InsertPosition != value)
                {
                    _insertPosition = value;
                    OnPropertyChanged(nameof(InsertPosition));
                    OnPropertyChanged(nameof(IsInsertUnder));
                    OnPropertyChanged(nameof(IsInsertBefore));
                    OnPropertyChanged(nameof(IsInsertAfter));
                }
            }
        }

        /// <summary>
        /// Setting false is ignored and setting true selects this position, so exactly one of the
        /// three flags reads true at any time.
        /// </summary>
        public bool IsInsertUnder
        {
            get => InsertPosition == InsertPositions.Under;
            set
            {
                if (value) InsertPosition = InsertPositions.Under;
            }
        }

        public bool IsInsertBefore
        {
            get => InsertPosition == InsertPositions.Before;
            set
            {
                if (value) InsertPosition = InsertPositions.Before;
            }
        }

        public bool IsInsertAfter
        {
            get => InsertPosition == InsertPositions.After;
            set
            {
                if (value) InsertPosition = InsertPositions.After;
            }
        }

        public string InsertRelativeTo
        {
            get => _insertRelativeTo;
            set
            {
                // The caption is fetched and announced before InsertRelativeTo itself is
                // announced.
                if (InsertRelativeTo != value)
                {
                    _insertRelativeTo = value;
                    InsertRelativeToCaption = DataEngine.GetMemberProp(_conn, InsertRelativeTo, "MEMBER_CAPTION");
                    OnPropertyChanged(nameof(InsertRelativeTo));
                }
            }
        }

        public string InsertRelativeToCaption
        {
            get => _insertRelativeToCaption;
            private set
            {
                if (InsertRelativeToCaption != value)
                {
                    _insertRelativeToCaption = value;
                    OnPropertyChanged(nameof(InsertRelativeToCaption));
                }
            }
        }

        public bool IsCreating => _isCreating;
        public bool IsMoving => _isMoving;

        public string Caption
        {
            get => _caption;
            set
            {
                if (Caption != value)
                {
                    _caption = value;
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        public bool CopyData
        {
            get => _copyData;
            set
            {
                if (CopyData != value)
                {
                    _copyData = value;
                    OnPropertyChanged(nameof(CopyData));
                }
            }
        }

        public string CopyDataFromMember
        {
            get => _copyDataFromMember;
            set
            {
                // As with InsertRelativeTo, a changed name also refreshes its caption from
                // DataEngine.
                if (CopyDataFromMember != value)
                {
                    _copyDataFromMember = value;
                    CopyDataFromMemberCaption = DataEngine.GetMemberProp(_conn, CopyDataFromMember, "MEMBER_CAPTION");
                    OnPropertyChanged(nameof(CopyDataFromMember));
                }
            }
        }

        public string CopyDataFromMemberCaption
        {
            get => _copyDataFromMemberCaption;
            private set
            {
                if (CopyDataFromMemberCaption != value)
                {
                    _copyDataFromMemberCaption = value;
                    OnPropertyChanged(nameof(CopyDataFromMemberCaption));
                }
            }
        }

        /// <summary>
        /// Passed only to DataEngine.MoveMember; creating a member ignores it.
        /// </summary>
        public bool KeepDuplicateOnMove
        {
            get => _keepDuplicateOnMove;
            set
            {
                if (KeepDuplicateOnMove != value)
                {
                    _keepDuplicateOnMove = value;
                    OnPropertyChanged(nameof(KeepDuplicateOnMove));
                }
            }
        }

        public ICommand PickRelatedMember { get; private set; }

        /// <summary>
        /// Opens the single-member picker limited to the hierarchy in _hier; on confirm, the picked
        /// unique name becomes the relative member, which also refreshes its caption.
        /// </summary>
        void OnPickSelectedMember()
        {
            FormExtensions.ShowDialog<IMemberSinglePicker>(f =>
            {
                f.SetOlapContext(_conn, _hier);
            }, f =>
            {
                InsertRelativeTo = f.UniqueName;
            });
        }

        public ICommand PickCopyMember { get; private set; }

        /// <summary>
        /// Same picker, but the picked member becomes the one to copy data from.
        /// </summary>
        void OnPickCopyMember()
        {
            FormExtensions.ShowDialog<IMemberSinglePicker>(f =>
            {
                f.SetOlapContext(_conn, _hier);
            }, f =>
            {
                CopyDataFromMember = f.UniqueName;
            });
        }

        /// <summary>
        /// Used only when CopyData is true while creating.
        /// </summary>
        public double CopyDataPercentageChange
        {
            get => _copyDataPercentageChange;
            set
            {
                if (CopyDataPercentageChange != value)
                {
                    _copyDataPercentageChange = value;
                    OnPropertyChanged(nameof(CopyDataPercentageChange));
                }
            }
        }

        /// <summary>
        /// A failed check shows a message and returns without calling base.AcceptEdit, so the edit
        /// is not completed; errors thrown by DataEngine are shown the same way.
        /// </summary>
        public override void AcceptEdit()
        {
            try
            {
                if (Caption.IsNullOrEmpty())
                {
                    FormExtensions.MessageBox("must enter a caption");
                    return;
                }
                if (InsertRelativeTo.IsNullOrEmpty())
                {
                    FormExtensions.MessageBox("must enter a relative");
                    return;
                }

                // Each Init method sets only its own flag.
                if (_isCreating)
                {
                    CreateMember();
                }
                if (_isMoving)
                {
                    MoveMember();
                }

                base.AcceptEdit();
            }
            catch (Exception ex)
            {
                FormExtensions.MessageBox(ex);
            }

        }

        void CreateMember()
        {
            Member newMember = new Member
            {
                Hierarchy = _hier,
                Caption = Caption,
            };
            // Copy settings stay unset when CopyData is off, even if a member was picked.
            if (CopyData)
            {
                newMember.CopyDataFrom = CopyDataFromMember;
                newMember.CopyDataPercentageChange = CopyDataPercentageChange;
            }
            switch (InsertPosition)
            {
                case InsertPositions.Under:
                    // The cast to string selects the CreateMember overload without a position
                    // flag, apart from the bool overload used for Before and After.
                    DataEngine.CreateMember(_conn, newMember, InsertRelativeTo, (string)null);
                    break;
                case InsertPositions.Before:
                case InsertPositions.After:
                    // Before gives true and After gives false; for example After on relative X
                    // calls CreateMember(conn, member, X, false).
                    bool doBefore = InsertPosition == InsertPositions.Before;
                    DataEngine.CreateMember(_conn, newMember, InsertRelativeTo, doBefore);
                    break;
            }
        }

        void MoveMember()
        {
            switch (InsertPosition)
            {
                case InsertPositions.Under:
                    // Null stands in the before/after argument when placing the member under the
                    // relative.
                    DataEngine.MoveMember(_conn, _editingMemberUniqueName, InsertRelativeTo, null, KeepDuplicateOnMove);
                    break;
                case InsertPositions.Before:
                case InsertPositions.After:
                    bool doBefore = InsertPosition == InsertPositions.Before;
                    DataEngine.MoveMember(_conn, _editingMemberUniqueName, InsertRelativeTo, doBefore, KeepDuplicateOnMove);
                    break;
            }
        }

        /// <summary>
        /// Set once in the constructor and used for every member lookup and change.
        /// </summary>
        Connection _conn;
        /// <summary>
        /// Hierarchy unique name read during Init, limiting both pickers and given to new members.
        /// </summary>
        string _hier;
        bool _isCreating = false;
        bool _isMoving = false;
        string _editingMemberUniqueName;
        InsertPositions _insertPosition;
        string _insertRelativeTo;
        string _insertRelativeToCaption;
        string _caption;
        bool _copyData;
        string _copyDataFromMember;
        string _copyDataFromMemberCaption;
        bool _keepDuplicateOnMove;
        double _copyDataPercentageChange;
    }
}
