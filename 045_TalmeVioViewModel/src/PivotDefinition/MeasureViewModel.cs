/*
 * Wraps a pivot-definition measure for editing within a cube. Each property passes through to the
 * model measure and raises a change notification only when the value actually changes. The cube
 * records which measure is the default, and null handling is exposed as a boolean over two
 * NullProcessing values. Delete asks for confirmation unless given false, then removes the view
 * model from the cube's Measures.
 */
using System.Windows;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TalmeVio.Resources;

using PD = TalmeVio.Data.PivotDefinition;
using DD = TalmeVio.Data.PivotDefinition;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class MeasureViewModel : PivotDefViewModelBase
    {
        /// <summary>
        /// No cube is set here, so Database and IsDefaultMeasure, which go through Cube, need one
        /// before use.
        /// </summary>
        public MeasureViewModel()
            : base()
        {
            Measure = new PD.Measure();
            Delete = new RelayCommand((c) => { OnDelete(c); });
        }
        public MeasureViewModel(ApplicationContext ctx, CubeViewModel cub, PD.Measure meas, FieldViewModel field)
          : base(ctx)
        {
            Cube = cub;
            Measure = meas;
            // Field is set after Measure because its setter writes the field name into the
            // measure.
            Field = field;
            Delete = new RelayCommand((c) => { OnDelete(c); });
        }

        public override bool IsMeasure
        {
            get { return true; }
        }

        public CubeViewModel Cube { get; private set; }

        internal DatabaseViewModel Database { get { return Cube.Database; } }


        public PD.Measure Measure
        {
            set
            {
                if (Measure != value)
                {
                    _meas = value;
                    EditingObject = Measure;
                    OnPropertyChanged(null);
                }
            }
            get { return _meas; }
        }
        PD.Measure _meas;

        public FieldViewModel Field
        {
            set
            {
                if (Field != value)
                {
                    _field = value;
                    // A null value is harmless only while Field is already null, because the
                    // setter then does nothing. Otherwise the new field's FieldName is read.
                    Measure.Field = value.FieldName;
                    OnPropertyChanged("Field");
                }
            }
            get { return _field; }
        }
        FieldViewModel _field;

        public string UniqueName
        {
            set
            {
                // Writes are ignored while there is no measure.
                if (Measure != null)
                {
                    if (UniqueName != value)
                    {
                        Measure.UniqueName = value;
                        OnPropertyChanged("UniqueName");
                    }
                }
            }
            get { return Measure.UniqueName; }
        }

        public override string Caption
        {
            set
            {
                if (Measure != null)
                {
                    if (Caption != value)
                    {
                        Measure.Caption = value;
                        OnPropertyChanged("Caption");
                    }
                }
            }
            get { return Measure.Caption; }
        }

        public string DisplayFolder
        {
            set
            {
                if (DisplayFolder != value)
                {
                    Measure.DisplayFolder = value;
                    OnPropertyChanged("DisplayFolder");
                }
            }
            get { return Measure.DisplayFolder; }
        }

        public string FormatString
        {
            set
            {
                if (FormatString != value)
                {
                    Measure.FormatString = value;
                    OnPropertyChanged("FormatString");
                }
            }
            get { return Measure.FormatString; }
        }

        public override string Tooltip
        {
            get { return Measure?.Field; }
        }

        public AggregateTypes Aggregate
        {
            set
            {
                if (Aggregate != value)
                {
                    Measure.Aggregate = value;
                    OnPropertyChanged("Aggregate");
                }
            }
            get { return Measure.Aggregate; }
        }

        public bool IsDefaultMeasure
        {
            set
            {
                // Only true takes effect. Setting false does nothing, and the default changes only
                // when another measure is set to true.
                if (value && Cube.DefaultMeasure != this)
                {
                    Cube.DefaultMeasure = this;
                    OnPropertyChanged("IsDefaultMeasure");
                }
            }
            get { return Cube.DefaultMeasure == this; }
        }

        public bool ConvertNullsToZero
        {
            set
            {
                if (ConvertNullsToZero != value)
                {
                    // True maps to ZeroOrBlank and false to Automatic. Any other stored value
                    // reads as false.
                    Measure.NullProcessing = value ? PD.NullProcessing.ZeroOrBlank : PD.NullProcessing.Automatic;
                    OnPropertyChanged("ConvertNullsToZero");
                }
            }
            get { return Measure.NullProcessing == PD.NullProcessing.ZeroOrBlank; }
        }


        void OnDelete(object prompt)
        {
            // Prompt by default
            bool DoPrompt = true;
            // If a bool is passed use that
            if (prompt is bool bprompt)
                DoPrompt = bprompt;
            // But if set to prompt and they don't confirm, bail out
            if (DoPrompt && !(Forms.FormExtensions.MessageBox(this.GetString("DeleteMeasure")) == true))
            {
                return;
            }
            // Proceed
            Cube?.Measures?.Remove(this);
        }

    }
}
