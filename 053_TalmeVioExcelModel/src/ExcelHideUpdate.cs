/*
 * Puts Excel into a fast, quiet working state for the lifetime of an instance and puts it back on
 * Dispose. SaveSettings records each application setting that is currently on and falls within the
 * requested SuspendItems mask. SuspendAll then switches off only those recorded settings and shows
 * wait cursors. ResumeAll writes the recorded values back. A null saved value means "not touched",
 * so a setting that was already off, or that failed to change, is left alone on both sides. Static
 * refresh flags, shared by all instances, raise a static PropertyChanged notification when they
 * change; one constructor also sets and later restores InGridRefresh.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Excel;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace TalmeVio.Excel.Model
{
    /// <summary>   Allows simple optimisation of Excel to be applied </summary>
    public class ExcelHideUpdate : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is first used, and shared by every instance and by the
        /// nested TempResumer.
        /// </summary>
        private static TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

        /// <summary>
        /// Static event, so subscribers hear about changes to the shared refresh flags from any
        /// instance or caller, with a null sender.
        /// </summary>
        public static event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a change made in the
        /// InGridRefresh setter is reported as "InGridRefresh".
        /// </summary>
        private static void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Process-wide flag, not per instance; an ExcelHideUpdate built with blnInGridRefresh sets
        /// it and puts the previous value back when disposed.
        /// </summary>
        private static bool _inGridRefresh;

        /// <summary>   Gets a value indicating whether the in grid refresh. </summary>
        /// <value> True if in grid refresh, false if not. </value>
        public static bool InGridRefresh
        {
            get => _inGridRefresh;
            set
            {
                // Only a real change raises PropertyChanged, so setting true twice in a row gives
                // one notification.
                if (value != InGridRefresh)
                {
                    _inGridRefresh = value;
                    OnPropertyChanged();
                }
            }
        }

        private static bool _inCellRefresh;

        /// <summary>   Gets a value indicating whether the in cell refresh. </summary>
        /// <value> True if in cell refresh, false if not. </value>
        public static bool InCellRefresh
        {
            get => _inCellRefresh;
            set
            {
                if (value != InCellRefresh)
                {
                    _inCellRefresh = value;
                    OnPropertyChanged();
                }
            }
        }

        private static bool _inViewportRefresh;

        /// <summary>   Gets a value indicating whether the in viewport refresh. </summary>
        /// <value> True if in viewport refresh, false if not. </value>
        public static bool InViewportRefresh
        {
            get => _inViewportRefresh;
            set
            {
                if (value != InViewportRefresh)
                {
                    _inViewportRefresh = value;
                    OnPropertyChanged();
                }
            }
        }

        private static bool _inRepeaterRefresh;
        /// <summary>   Gets a value indicating whether the in repeater refresh. </summary>
        /// <value> True if in repeater refresh, false if not. </value>
        public static bool InRepeaterRefresh
        {
            get => _inRepeaterRefresh;
            set
            {
                if (value != InRepeaterRefresh)
                {
                    _inRepeaterRefresh = value;
                    OnPropertyChanged();
                }
            }
        }

        #region TempResumer
        /// <summary>
        /// Returned by ResumeScreenUpdating to turn screen updating back on briefly while the outer
        /// suspension stays in place, for example so the user can see progress.
        /// </summary>
        private class TempResumer : IDisposable
        {
            private readonly ExcelHideUpdate _updater;
            private bool _screenUpdating;

            internal TempResumer(ExcelHideUpdate updater)
            {
                _logger?.Debug($"ExcelHideUpdate TempResumer");
                _updater = updater;
                // The value seen at creation is stored, so disposing restores whatever state was
                // in effect (normally false under an active suspension) rather than forcing it
                // off.
                _screenUpdating = _updater.m_oExcel.ScreenUpdating;
                // Goes through the same SetScreenUpdating extension that SuspendAll and ResumeAll
                // use.
                _updater.m_oExcel.SetScreenUpdating(true);
            }

            public void Dispose()
            {
                _logger?.Debug($"ExcelHideUpdate TempResumer dispose");
                // Disposing resumers in reverse order of creation unwinds nested ones correctly,
                // because each restores only the value it captured.
                _updater.m_oExcel.SetScreenUpdating(_screenUpdating);
            }
        }

        #endregion

        #region Run time variables
        /// <summary>
        /// Each nullable field holds a captured original value; null means SuspendAll must not
        /// change that setting and ResumeAll must not restore it.
        /// </summary>
        private Nullable<bool> m_blnSaveEnableEvents;
        private Nullable<bool> m_blnSaveScreenUpdating;
        private Nullable<bool> m_blnSaveInteractive;
        private Nullable<bool> m_blnDisplayAlerts;
        /// <summary>
        /// Set only when calculation was not already manual, so ResumeAll recalculates only after
        /// returning to automatic or semi-automatic mode.
        /// </summary>
        private Nullable<XlCalculation> m_oCalcMode;
        private Nullable<XlReferenceStyle> m_oSaveReferenceStyle;
        /// <summary>
        /// Stays null when Excel already showed the wait cursor, so ResumeAll then leaves the
        /// cursor as it is.
        /// </summary>
        private Nullable<XlMousePointer> m_Cursor;
        private Application m_oExcel;
        /// <summary>
        /// True only for the constructor that takes blnInGridRefresh; the other constructors never
        /// touch InGridRefresh.
        /// </summary>
        private bool m_blnRestoreInGridRefresh;
        private bool m_blnSaveInGridRefresh;
        /// <summary>
        /// Captured by SaveSettings only when m_oActiveForm was assigned before it ran, which only
        /// the Form constructor does.
        /// </summary>
        private System.Windows.Forms.Cursor m_FormCursor;
        private System.Windows.Forms.Form m_oActiveForm;

        /// <summary>
        /// Bit mask checked in SaveSettings; a setting whose bit is missing is never captured, so
        /// it is neither suspended nor restored.
        /// </summary>
        private readonly SuspendItems _suspendItems;

        private const bool setEnableEvents = false;
        /// <summary>
        /// Assigned to the active form in SuspendAll; the original form cursor is kept in
        /// m_FormCursor.
        /// </summary>
        private static System.Windows.Forms.Cursor setFormCursor = System.Windows.Forms.Cursors.WaitCursor;
        private const bool setScreenUpdating = false;
        private const bool setInteractive = false;
        private const XlCalculation setCalculation = XlCalculation.xlCalculationManual;
        private const bool setDisplayAlerts = false;
        private const XlMousePointer setCursor = XlMousePointer.xlWait;
        private const XlReferenceStyle setReferenceStyle = XlReferenceStyle.xlA1;

        #endregion

        #region Constructors
        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(Application oExcel, bool blnInGridRefresh, SuspendItems suspenditems)
        {
            _logger?.Debug("ExcelHideUpdate with blnInGridRefresh {blnInGridRefresh}, suspendItems {suspenditems}", blnInGridRefresh, suspenditems);
            _suspendItems = suspenditems;
            // SaveSettings must run first: it assigns m_oExcel, which SuspendAll and ResumeAll
            // both need.
            SaveSettings(oExcel);

            // The old flag is saved before the new value is applied, so Dispose can put back the
            // caller's state even when these objects are nested.
            m_blnSaveInGridRefresh = InGridRefresh;
            m_blnRestoreInGridRefresh = true;
            InGridRefresh = blnInGridRefresh;

            // If SuspendAll throws, it disposes first, which also restores InGridRefresh because
            // m_blnRestoreInGridRefresh is already true.
            SuspendAll();
        }

        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(Application oExcel, bool blnInGridRefresh) : this(oExcel, blnInGridRefresh, SuspendItems.All)
        {
        }

        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(Application oExcel, Form oActiveForm)
        {
            _logger?.Debug("ExcelHideUpdate with oActiveForm {oActiveForm?.Name}", oActiveForm?.Name);
            _suspendItems = SuspendItems.All;

            // Assigned before SaveSettings so the form's current cursor is captured and can be
            // restored later.
            m_oActiveForm = oActiveForm;
            m_blnRestoreInGridRefresh = false;
            SaveSettings(oExcel);
            SuspendAll();
        }

        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(Application oExcel) : this(oExcel, SuspendItems.All)
        {
        }

        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(Application oExcel, SuspendItems suspendItems)
        {
            _logger?.Debug("ExcelHideUpdate with suspenditems {suspendItems}", suspendItems);
            _suspendItems = suspendItems;
            m_blnRestoreInGridRefresh = false;
            SaveSettings(oExcel);
            SuspendAll();
        }
        /// <summary>
        ///	Saves the settings and sets Excel to go faster
        /// </summary>
        public ExcelHideUpdate(object oExcel, SuspendItems suspendItems) : this((Application)oExcel, suspendItems)
        {
        }
        #endregion

        /// <summary>
        /// Callers wrap a block in using on the returned object; screen updating is on inside the
        /// block and reverts when it ends.
        /// </summary>
        public IDisposable ResumeScreenUpdating()
        {
            return new TempResumer(this);
        }

        #region IDisposable Members

        /// <summary>
        /// Restores the captured settings. The saved values are not cleared, so a second Dispose
        /// writes the same values again.
        /// </summary>
        public void Dispose()
        {
            ResumeAll();
        }

        #endregion

        #region Helper Methods
        /// <summary>
        ///	Disables some features to help speed up code execution
        /// </summary>
        private void SuspendAll()
        {
            // Each setting has its own try/catch; when one fails, its saved value is nulled so
            // ResumeAll will not restore a change that never happened, and the remaining settings
            // are still applied.
            try
            {
                _logger?.Debug("ExcelHideUpdate SuspendAll");
                // The locale scope is held until the method returns, so every Excel call below
                // runs inside it.
                using var _ = ExcelSafeLocale.BeginSafeLocale();

                // The wait cursor is applied no matter what SuspendItems says; only its
                // restoration depends on m_Cursor having been captured.
                if (m_oExcel.Cursor != XlMousePointer.xlWait)
                {
                    // suppresses error when modal dialogue open.
                    try
                    {
                        m_oExcel.Cursor = XlMousePointer.xlWait;
                    }
                    catch { }
                }


                // A non-null value proves events were on and were requested, so turning them off
                // here is matched by a restore in ResumeAll.
                if (m_blnSaveEnableEvents != null)
                {
                    try
                    {
                        m_oExcel.EnableEvents = false;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set EnableEvents");
                        m_blnSaveEnableEvents = null;
                    }
                }

                if (m_blnSaveScreenUpdating != null)
                {
                    try
                    {
                        m_oExcel.SetScreenUpdating(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set SetScreenUpdating");
                        m_blnSaveScreenUpdating = null;
                    }
                }

                if (m_blnSaveInteractive != null)
                {
                    try
                    {
                        m_oExcel.Interactive = false;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set Interactive");
                        m_blnSaveInteractive = null;
                    }
                }

                if (m_oCalcMode != null)
                {
                    try
                    {
                        m_oExcel.Calculation = setCalculation;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set Calculation");
                        m_oCalcMode = null;
                    }
                }

                if (m_blnDisplayAlerts != null)
                {
                    try
                    {
                        m_oExcel.DisplayAlerts = false;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set DisplayAlerts");
                        m_blnDisplayAlerts = null;
                    }
                }

                // Only the Form constructor sets this; on failure the form is dropped so ResumeAll
                // skips restoring its cursor.
                if (m_oActiveForm != null)
                {
                    try
                    {
                        m_oActiveForm.Cursor = setFormCursor;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Can't set Cursor");
                        m_oActiveForm = null;
                    }
                }
            }
            catch
            {
                // Errors that escape the per-setting handlers, such as failing to read the cursor,
                // land here. Settings changed so far are rolled back by Dispose before the
                // exception reaches the constructor's caller, which never receives the instance.
                _logger?.Debug("ExcelHideUpdate SuspendAll failed");
                Dispose();
                throw;
            }
        }

        /// <summary>
        ///	Resumes	the settings to their default
        /// </summary>
        private void ResumeAll()
        {
            _logger?.Verbose("ExcelHideUpdate ResumeAll start");
            using var _ = ExcelSafeLocale.BeginSafeLocale();
            // Events are restored first, before calculation is switched back and Calculate runs
            // below.
            if (m_blnSaveEnableEvents != null)
            {
                m_oExcel.EnableEvents = m_blnSaveEnableEvents.Value;
            }
            if (m_blnSaveScreenUpdating != null)
            {
                m_oExcel.SetScreenUpdating(m_blnSaveScreenUpdating.Value);
            }
            if (m_oCalcMode != null)
            {
                m_oExcel.Calculation = m_oCalcMode.Value;

                // The mode is read back from Excel, not from the saved value. For example, a
                // workbook that was automatic goes manual during the suspension, then returns to
                // automatic here and gets one Calculate to catch up on skipped recalculation.
                if (m_oExcel.Calculation != XlCalculation.xlCalculationManual)
                {
                    try
                    {
                        m_oExcel.Calculate();
                    }
                    catch (COMException ex)
                    {
                        _logger.Error(ex, "Error trying to calculate in ResumeAll");
                    }
                }
            }
            // A failure to restore Interactive is swallowed so the cursor, alerts and remaining
            // settings are still restored.
            try
            {
                if (m_blnSaveInteractive != null)
                {
                    m_oExcel.Interactive = m_blnSaveInteractive.Value;
                }
            }
            catch
            { }
            // suppresses error when error dialogue open.
            if (m_Cursor != null)
            {
                try
                {
                    m_oExcel.Cursor = m_Cursor.Value;
                }
                catch { }
            }

            if (m_blnDisplayAlerts != null)
            {
                try
                {
                    m_oExcel.DisplayAlerts = m_blnDisplayAlerts.Value;
                }
                catch { }
            }

            // Runs even if earlier restores threw nothing, but an exception from an unguarded
            // restore above (events, screen updating, calculation mode) would skip this and
            // everything after it.
            if (m_blnRestoreInGridRefresh)
            {
                //	Still Restoring InGridRefresh
                InGridRefresh = m_blnSaveInGridRefresh;
            }
            // Both checks are needed: the form can be nulled by a failed SuspendAll, and
            // m_FormCursor exists only when the form was known before SaveSettings.
            if (m_oActiveForm != null && m_FormCursor != null)
            {
                m_oActiveForm.Cursor = m_FormCursor;
            }
            // Only set when SaveSettings switched the workbook from R1C1 to A1, so this is the
            // single change made outside SuspendAll that gets undone.
            if (m_oSaveReferenceStyle != null)
            {
                m_oExcel.ReferenceStyle = m_oSaveReferenceStyle.Value;
            }
            _logger?.Debug("ExcelHideUpdate ResumeAll end");
        }

        /// <summary>
        ///	Saves Excel settings based upon the current user settings.
        /// </summary>
        private void SaveSettings(Application oExcel)
        {
            _logger?.Verbose("ExcelHideUpdate SaveSettings start");
            using var _ = ExcelSafeLocale.BeginSafeLocale();

            // Stored here so SuspendAll, ResumeAll and TempResumer all act on the same
            // Application.
            m_oExcel = oExcel;

            // The test passes only when every bit of Events is present in the mask.
            if ((_suspendItems & SuspendItems.Events) == SuspendItems.Events)
            {
                // Saved only when currently on; if events were already off, the field stays null
                // and Excel's value is left untouched both ways.
                if (m_oExcel.EnableEvents)
                {
                    m_blnSaveEnableEvents = m_oExcel.EnableEvents;
                }
            }

            if ((_suspendItems & SuspendItems.ScreenUpdating) == SuspendItems.ScreenUpdating)
            {
                if (m_oExcel.ScreenUpdating)
                {
                    m_blnSaveScreenUpdating = m_oExcel.ScreenUpdating;
                }
            }

            if ((_suspendItems & SuspendItems.Interactive) == SuspendItems.Interactive)
            {
                if (m_oExcel.Interactive)
                {
                    m_blnSaveInteractive = m_oExcel.Interactive;
                }
            }

            if ((_suspendItems & SuspendItems.Calculation) == SuspendItems.Calculation)
            {
                if (m_oExcel.Calculation != XlCalculation.xlCalculationManual)
                {
                    m_oCalcMode = m_oExcel.Calculation;
                }
            }
            // The cursor and DisplayAlerts are captured regardless of the SuspendItems mask.
            if (m_oExcel.Cursor != XlMousePointer.xlWait)
            {
                m_Cursor = m_oExcel.Cursor;
            }
            if (m_oExcel.DisplayAlerts)
            {
                m_blnDisplayAlerts = m_oExcel.DisplayAlerts;
            }

            if (m_oActiveForm != null)
            {
                m_FormCursor = m_oActiveForm.Cursor;
            }

            // Unlike the other settings, the reference style is switched here, during saving,
            // rather than in SuspendAll. This means A1 references work even while the other
            // suspensions are still being applied.
            if ((_suspendItems & SuspendItems.R1C1Notation) == SuspendItems.R1C1Notation)
            {
                if (m_oExcel.ReferenceStyle != XlReferenceStyle.xlA1)
                {
                    m_oSaveReferenceStyle = m_oExcel.ReferenceStyle;
                    m_oExcel.ReferenceStyle = XlReferenceStyle.xlA1;
                }
            }

            _logger?.Verbose("ExcelHideUpdate SaveSettings end");
        }
        #endregion

        /// <summary>
        ///	Run code in a try/catch and with full error handling
        /// </summary>
        /// <param name="oExcel"></param>
        public static IDisposable TryHideUpdate(Microsoft.Office.Interop.Excel.Application oExcel)
        {
            // Constructor failures are logged and turned into a null result instead of
            // propagating.
            try
            {
                return new ExcelHideUpdate(oExcel);
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Error in TryHideUpdate");
                // A using statement over a null IDisposable is allowed and simply skips Dispose,
                // so callers can wrap work in this without checking the result.
                return null;
            }
        }
    }
}
