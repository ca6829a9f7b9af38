/*
 * Applies a property change described by spreadsheet arguments through a SetPropertyController and
 * returns the controller's message. Arguments 0 to 2 are the option, sub-option and inner option,
 * and any further arguments are passed on as objects. While the call runs, six controller events
 * are forwarded to the FuncRuntime, several of them tagged with the calling worksheet's name. If
 * the controller asks for an argument to be reset, a formula action that points at that argument's
 * location is queued.
 */
#region AutoRefactored

using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3SetProperty : XL3FunctionBase
    {
        #region Fields

        /// <summary>
        /// Controller supplied by the creator; its events are subscribed only for the duration of
        /// one evaluation.
        /// </summary>
        private readonly SetPropertyController _ctrl;

        #endregion

        #region Constructors

        internal XL3SetProperty(FunctionRuntime FuncRuntime, string Prefix, SetPropertyController ctrl)
            : base(FuncRuntime, Prefix + "XL3SetProperty", Volatility.NonVolatile, ValueType.Text)
        {
            _ctrl = ctrl;
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                if (!CheckMandatoryArguments(arguments, result, new[] { 0, 1, 2 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
                {
                    return;
                }
                string option = arguments[0].Text;
                string subOption = arguments[1].Text;
                string innerOption = arguments[2].Text;
                var subOptionsArray = new List<object>();
                // Extra arguments start at index 3, so five arguments give a two-item array.
                for (int i = 3; i < arguments.Count; i++)
                {
                    subOptionsArray.Add(GetObjectValue(arguments[i]));
                }

                // Each handler is a closure over this call's arguments, so it reports the
                // worksheet of the cell being evaluated.
                EventHandler<SetPropertyController.ChartPropertyChangeEventArgs> chartPropertyChangedFired =
                    (sender, e) => { FuncRuntime.ChartPropertyChangeFired(arguments.CurrentWorksheet.Name, e); };

                EventHandler<SetPropertyController.ChartAxisChangeEventArgs> chartAxisChangedFired =
                    (sender, e) => { FuncRuntime.ChartAxisChangeFired(arguments.CurrentWorksheet.Name, e); };

                EventHandler<SlicerEventArgs> slicerEnabledChangeFired =
                    (sender, e) => { FuncRuntime.DimensionSlicerEnabledChangeFired(e); };

                EventHandler<SetPropertyController.ChartPropertyChangeEventArgs> shapePropertyChangeFired =
                    (sender, e) => { FuncRuntime.ShapePropertyChangeFired(arguments.CurrentWorksheet.Name, e); };

                EventHandler<SetPropertyController.ObjectPropertyChangeEventArgs<Model.PowerBI.DisplayObject>> powerBIPropertyChangeFired = (sender, e) =>
                {
                    FuncRuntime.PowerBIPropertyChangeFired(e);
                };

                EventHandler<SetPropertyController.ObjectPropertyChangeEventArgs<SmallMultipleChart>> smallMultipleChartPropertyChangeFired = (sender, e) =>
                {
                    FuncRuntime.SmallMultiplePropertyChangeFired(e);
                };

                try
                {
                    // Handlers are attached just before SetProperty so that events it raises
                    // during the call reach the runtime.
                    _ctrl.ChartPropertyChange += chartPropertyChangedFired;
                    _ctrl.ChartAxisChange += chartAxisChangedFired;
                    _ctrl.DimensionSlicerEnabledChange += slicerEnabledChangeFired;
                    _ctrl.ShapePropertyChange += shapePropertyChangeFired;
                    _ctrl.PowerBIPropertyChange += powerBIPropertyChangeFired;
                    _ctrl.SmallMultipleChartPropertyChange += smallMultipleChartPropertyChangeFired;
                    SetPropertyController.SetPropertyResult result2 = _ctrl.SetProperty(
                        arguments.CurrentWorksheet.Name, option, subOption, innerOption, subOptionsArray.ToArray());
                    // ResetArgIndex counts from the first extra argument, so 3 is added to get the
                    // formula argument; 0 points at argument 3. A value of -1 means no reset is
                    // needed.
                    if (result2.ResetArgIndex > -1)
                    {
                        string loc = FuncRuntime.ParseFormulaLocalArgument(arguments.CurrentFormula, arguments.CurrentFunctionName, result2.ResetArgIndex + 3);
                        FormulaActionArgs args = new FormulaActionArgs
                        {
                            ResetWorksheet = arguments.CurrentWorksheet.Name,
                            ResetLocation = loc,
                            ResetValue = false, // reset the expr values.
                            Action = () => { }
                        };

                        // The action is queued with the runtime rather than run here.
                        FuncRuntime.AddFormulaAction(arguments, args);
                    }
                    result.Text = result2.Message;
                }
                finally
                {
                    // Detaching in finally, even when SetProperty throws, keeps handlers from
                    // piling up on the controller. Otherwise later calls would also fire closures
                    // that still hold earlier arguments.
                    _ctrl.ChartPropertyChange -= chartPropertyChangedFired;
                    _ctrl.ChartAxisChange -= chartAxisChangedFired;
                    _ctrl.DimensionSlicerEnabledChange -= slicerEnabledChangeFired;
                    _ctrl.ShapePropertyChange -= shapePropertyChangeFired;
                    _ctrl.PowerBIPropertyChange -= powerBIPropertyChangeFired;
                    _ctrl.SmallMultipleChartPropertyChange -= smallMultipleChartPropertyChangeFired;
                }
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }

        }

        #endregion
    }
}
