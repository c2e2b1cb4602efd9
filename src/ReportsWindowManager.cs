/*
 * Runs a cash desk window that lists the reports for one report type as buttons on an action pad,
 * and builds the chosen report as a document. The constructor loads the reports into a dictionary
 * keyed by id and lays out the pad. Pad clicks go to a shared helper, while DoAction handles a
 * chosen report. DoAction asks for filter values through a generic dialog, and for addressee data
 * when needed. It then stores these inputs in fields that AbortableTask_DoWork reads while a
 * waiting form runs it. Every generated document is kept and closed when the window is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using TorvoZo.Resources;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Torvozo.Helpers;
using TorvoZo.Windows.Forms.CrystalReportControls;
using TorvoZo.Windows.Forms.GridControls;
using Torvozo.PresentationLayer;
using Torvozo.Internationalization;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Fills the inherited title, definition, pad and Report properties. DoAction passes its inputs
    /// to AbortableTask_DoWork through private fields, not parameters, so those fields must be set
    /// before the waiting form is requested.
    /// </summary>
    internal class ReportsWindowManager : CashDeskPresentationLayer.ReportsWindowManager
    {        
        /// <summary>
        /// Domain number passed with every message number to the localized text lookup in
        /// FindMessage.
        /// </summary>
        private const Int32 _cLocalizationDomain = 38;
        private Context _currentContext;
        /// <summary>
        /// Loaded once per window from the resource accessor, shared by the title and the waiting
        /// form, and disposed in Dispose.
        /// </summary>
        private Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Report");
        private Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Report", 32, 32);
        /// <summary>
        /// Panel the pad shows right after UpdateReportsPad computes it, as returned by
        /// GetActionPadStartPanel.
        /// </summary>
        private Control _actionPadStartPanel;
        /// <summary>
        /// Every report document produced by AbortableTask_DoWork, held so Dispose can close and
        /// dispose each one exactly once.
        /// </summary>
        private List<ReportDocument> _openedReports = new List<ReportDocument>();
        /// <summary>
        /// Reports of the current type keyed by their Id, rebuilt by UpdateReportsPad; a repeated
        /// Id keeps the last report with that Id.
        /// </summary>
        private Dictionary<String, ReportView> _reportsDictionary = new Dictionary<String, ReportView>();

        /// <summary>
        /// Hand-off fields: DoAction fills all three before requesting the waiting form, and
        /// AbortableTask_DoWork reads them during it.
        /// </summary>
        private ReportView _reportViewForAbortableTask;
        private AttributeView[] _attributesForAbortableTask;
        /// <summary>
        /// Non-null only when the addressee window returned OK; this selects the overload of
        /// GetReportDocument that takes addressee attributes.
        /// </summary>
        private AttributeView[] _attributesForAdressee;

        /// <summary>
        /// Message numbers within the localization domain, in title/definition pairs plus the
        /// waiting form message.
        /// </summary>
        private enum LocalizationEnum
        {
            SingularTextAllReports = 0,
            GlossaryDefinitionAllReports = 1,
            SingularTextShiftReports = 2,
            GlossaryDefinitionShiftReports = 3,
            SingularTextOrderReports = 4,
            GlossaryDefinitionOrderReports = 5,
            AbortableTaskMessage = 6
        }

        /// <summary>
        /// Resolves a message number to text from the localization file named by
        /// MyLocalization.MdbFileName, within this window's domain.
        /// </summary>
        private static String FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (Int32)localizationNumber);
        }

        #region Constructors
        /// <summary>
        /// Sets up window layout and texts, then builds the pad, and only then subscribes to its
        /// clicks.
        /// </summary>
        public ReportsWindowManager(Context pContext, ReportTypeEnum reportType)
        {
            _currentContext = pContext;

            ValidationView touchScreenValidation = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // A missing touch screen right counts as allowed, so the extension is off only when a
            // right exists and its Value is false.
            UseTouchScreenExtension = touchScreenValidation == null || touchScreenValidation.Value;
            ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.Arrows;

            // Cash collector logins get a maximized window; every other login mode gets the
            // standard fixed size.
            if (pContext.Login.LoginMode == LoginModeEnum.CashCollector)
            {
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                Size = PresentationLayerHelper.cStandardWindowSize;
            }

            TitleIcon = _defaultIcon;
            DefinitionImage = _defaultImage;
            // All and Shift share the all-reports texts, Order has its own pair, and Drawer uses
            // the shift-report pair. Any other value leaves the title and definition unset.
            switch (reportType)
            {
                case ReportTypeEnum.All:                
                case ReportTypeEnum.Shift:
                    TitleText = FindMessage(LocalizationEnum.SingularTextAllReports);
                    DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionAllReports);
                    break;
                case ReportTypeEnum.Order:
                    TitleText = FindMessage(LocalizationEnum.SingularTextOrderReports);
                    DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionOrderReports);
                    break;
                case ReportTypeEnum.Drawer:
                    TitleText = FindMessage(LocalizationEnum.SingularTextShiftReports);
                    DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionShiftReports);
                    break;
            }
            // Also creates ReportsPad when absent, which is why the null check below normally
            // passes.
            UpdateReportsPad(reportType);

            if (ReportsPad != null)
            {
                ReportsPad.ButtonClicked += new EventHandler(ReportsPad_ButtonClicked);
            }
        }

        /// <summary>
        /// Closes each report before disposing it, then releases the icon and image, then detaches
        /// and disposes the pad. The base class is disposed last.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (_openedReports.Count > 0)
                {
                    foreach (ReportDocument report in _openedReports)
                    {
                        report.Close();
                        report.Dispose();
                    }
                }

                if (_defaultIcon != null)
                {
                    _defaultIcon.Dispose();
                }
                if (_defaultImage != null)
                {
                    _defaultImage.Dispose();
                }

                if (ReportsPad != null)
                {
                    // Removal with a new delegate works because delegates to the same method on
                    // the same instance compare equal.
                    ReportsPad.ButtonClicked -= new EventHandler(ReportsPad_ButtonClicked);
                    ReportsPad.Dispose();
                    ReportsPad = null;
                }
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Ignores clicks from anything that is not an ActionButton. It forwards the login, this
        /// window, the pad and the button to the shared generic action helper.
        /// </summary>
        private void ReportsPad_ButtonClicked(object sender, EventArgs e)
        {
            if (sender is ActionButton)
            {
                ActionButton clickedButton = (ActionButton)sender;
                HelperClass.DoActionGeneric(_currentContext.Login, this, ReportsPad, clickedButton);
            }
        }

        /// <summary>
        /// Reports whether an action pad action is available. A null action or a disabled pad gives
        /// false. Specific needs a non-empty first reference id that is a key in
        /// _reportsDictionary. Print needs only a non-empty first id. PageUp and PageDown are
        /// always available, and every other action is not. Entry and exit are traced with the
        /// action name when tracking is on, and the finally block traces exit for every return
        /// path.
        /// </summary>
        private Boolean GetActionInfoEnabledValue(ActionInfoView actionInfo)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(System.Reflection.MethodInfo.GetCurrentMethod(), actionInfo != null ? actionInfo.Action.ToString() : String.Empty);
            }

            try
            {
                if (actionInfo == null || !ReportsPad.Enabled)
                {
                    return false;
                }

                switch (actionInfo.Action)
                {
                    case ActionPadActionEnum.Specific:
                        return actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0 && !String.IsNullOrEmpty(actionInfo.ReferenceIds[0]) && _reportsDictionary.ContainsKey(actionInfo.ReferenceIds[0]);
                    case ActionPadActionEnum.Print:
                        return actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0 && !String.IsNullOrEmpty(actionInfo.ReferenceIds[0]);
                    case ActionPadActionEnum.PageDown:
                    case ActionPadActionEnum.PageUp:
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(System.Reflection.MethodInfo.GetCurrentMethod(), actionInfo != null ? actionInfo.Action.ToString() : String.Empty);
                }
            }
        }

        #region Action pad region
        private Control GetActionPadStartPanel()
        {
            return _actionPadStartPanel;
        }

        /// <summary>
        /// Handles a chosen report. It returns false for a null action and for Print, PageDown,
        /// PageUp and ExtendedAction1, and true on every other path, including cancellations. Only
        /// a Specific action with at least one reference id goes further. The report is looked up,
        /// its filters are collected, addressee data is collected for the invoice id, and then the
        /// report is built under a waiting form. Each cancellation clears the header and Report so
        /// no stale document stays shown.
        /// </summary>
        private Boolean DoAction(ActionInfoView actionInfo, Boolean buttonUsesBlocked)
        {
            if (actionInfo == null)
            {
                return false;
            }
            if (actionInfo.Action == ActionPadActionEnum.Print || actionInfo.Action == ActionPadActionEnum.PageDown || actionInfo.Action == ActionPadActionEnum.PageUp || actionInfo.Action == ActionPadActionEnum.ExtendedAction1)
            {
                return false;
            }

            // The previous cursor is saved so the finally block can restore it on every return,
            // including early ones.
            Cursor currentCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            Boolean enabled = true;

            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(System.Reflection.MethodInfo.GetCurrentMethod(), String.Format("{0};usesBlocked={1}", actionInfo.Action, buttonUsesBlocked));
            }

            try
            {
                if (actionInfo.Action != ActionPadActionEnum.Specific || actionInfo.ReferenceIds == null || actionInfo.ReferenceIds.Length == 0)
                {
                    return enabled;
                }

                // The dictionary indexer throws KeyNotFoundException for an unknown id.
                // GetActionInfoEnabledValue reports Specific as enabled only when the id is a key.
                _reportViewForAbortableTask = _reportsDictionary[actionInfo.ReferenceIds[0]];

                // Selected nothing
                if (_reportViewForAbortableTask == null)
                {
                    ControlHeader = String.Empty;
                    Report = null;
                    return enabled;
                }

                ControlHeader = _reportViewForAbortableTask.StringRepresentation;

                Boolean cancelledByUser = false;
                // Also shows the filter dialog when the report has attribute types. A null result
                // with no cancellation means the report is built without filters.
                _attributesForAbortableTask = GetReportAttributes(_reportViewForAbortableTask, out cancelledByUser);

                if (cancelledByUser)
                {
                    ControlHeader = String.Empty;
                    Report = null;
                    return enabled;
                }

                // Reset on every run so addressee data from an earlier invoice cannot leak into a
                // later report.
                _attributesForAdressee = null;
                // get addressee data
                if (actionInfo.ReferenceIds[0] == "DummyInvoiceReportId")
                {
                    String dummySerialNumber = String.Empty;
                    InvoiceReportView dummyInvoiceReportView = null;
                    InvoiceAddresseeWindowManager iawm = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, dummyInvoiceReportView, dummySerialNumber, true);
                    OnSecondaryWindowRequired(new SecondaryWindowEventArgs(iawm, null));
                    // DialogResult is read as soon as the event returns, so the handler is
                    // expected to have run the window to completion. Any result other than OK
                    // counts as a cancellation.
                    if (iawm.DialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        _attributesForAdressee = iawm.Attributes;
                    }
                    else
                    {
                        cancelledByUser = true;
                    }
                }

                if (cancelledByUser)
                {
                    ControlHeader = String.Empty;
                    Report = null;
                    return enabled;
                }

                AbortableTask at = new AbortableTask();
                at.WaitingFormIcon = TitleIcon;
                // The caption falls back to the window title when the report has no text of its
                // own.
                at.WaitingFormCaption = !String.IsNullOrEmpty(_reportViewForAbortableTask.StringRepresentation) ? _reportViewForAbortableTask.StringRepresentation : TitleText;
                at.WaitingFormMessage = FindMessage(LocalizationEnum.AbortableTaskMessage);

                // AbortableTask_DoWork is the work run while the waiting form shows. It reads the
                // three hand-off fields set above.
                WaitingFormEventArgs wfea = new WaitingFormEventArgs(at, AbortableTask_DoWork, 0, false);
                OnWaitingFormRequired(wfea);

                if (wfea.CancelledByUser)
                {
                    ControlHeader = String.Empty;
                    Report = null;
                    return enabled;
                }

                // Report can still be null if the service returned no document. In that case the
                // header keeps the report's own text set earlier.
                if (Report != null)
                {
                    ControlHeader = Report.SummaryInfo.ReportTitle;
                }

                return enabled;
            }
            finally
            {
                Cursor = currentCursor;
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(System.Reflection.MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the document from the hand-off fields. It uses the addressee overload only when
        /// addressee attributes were collected. It raises a change notification for Report so bound
        /// views refresh, and records each new document once so Dispose does not close it twice.
        /// </summary>
        private void AbortableTask_DoWork()
        {
            if (_attributesForAdressee == null)
            {
                Report = ReportServiceManager.MyInstance.GetReportDocument(_currentContext.Login, _currentContext.Shift, _reportViewForAbortableTask, _attributesForAbortableTask);
            }
            else
            {
                Report = ReportServiceManager.MyInstance.GetReportDocument(_currentContext.Login, _currentContext.Shift, _reportViewForAbortableTask, _attributesForAbortableTask, _attributesForAdressee);
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Report"));

            if (Report != null && !_openedReports.Contains(Report))
            {
                _openedReports.Add(Report);
            }
        }

        /// <summary>
        /// Shows the filter dialog for a report and converts the entered values into attributes. It
        /// returns null with cancelledByUser false when the service gives no attribute types. It
        /// returns null with cancelledByUser true on Cancel. It returns null with cancelledByUser
        /// false on any other non-OK result. An empty type array still shows the dialog and yields
        /// an empty array on OK.
        /// </summary>
        private AttributeView[] GetReportAttributes(ReportView report, out Boolean cancelledByUser)
        {
            cancelledByUser = false;

            AttributeTypeView[] attributeTypes = ReportServiceManager.MyInstance.GetReportAttributeTypes(_currentContext.Login, _currentContext.Shift, report);
            if (attributeTypes == null)
            {
                return null;
            }

            using (ReportFiltersWindowManager rfmgr = new ReportFiltersWindowManager())
            {
                StringAttributeTypeView firstString = null;
                StringAttributeTypeView secondString = null;
                StringAttributeTypeView thirdString = null;
                ListAttributeTypeView firstList = null;
                ListAttributeTypeView secondList = null;
                ListAttributeTypeView thirdList = null;
                TimePeriodAttributeTypeView firstPeriod = null;
                TimePeriodAttributeTypeView secondPeriod = null;
                // Each kind fills the next free slot: three text boxes, three lists and two
                // periods. Types beyond the slots, and other kinds, are skipped. For example,
                // String A, List B, String C, String D, String E puts A, C and D in the three text
                // boxes, B in the first list, and drops E.
                foreach (AttributeTypeView attributeType in attributeTypes)
                {
                    if (attributeType is StringAttributeTypeView && firstString == null)
                    {
                        firstString = (StringAttributeTypeView)attributeType;
                        rfmgr.FirstTextBoxLabel = firstString.StringRepresentation;
                        // A default is shown only when it is a String; anything else leaves the
                        // box empty.
                        rfmgr.FirstTextBoxValue = (firstString.DefaultValue is String) ? firstString.DefaultValue.ToString() : String.Empty;
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.FirstTextBox;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.FirstTextBox;
                    }
                    else if (attributeType is StringAttributeTypeView && secondString == null)
                    {
                        secondString = (StringAttributeTypeView)attributeType;
                        rfmgr.SecondTextBoxLabel = secondString.StringRepresentation;
                        rfmgr.SecondTextBoxValue = (secondString.DefaultValue is String) ? secondString.DefaultValue.ToString() : String.Empty;
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.SecondTextBox;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.SecondTextBox;
                    }
                    else if (attributeType is StringAttributeTypeView && thirdString == null)
                    {
                        thirdString = (StringAttributeTypeView)attributeType;
                        rfmgr.ThirdTextBoxLabel = thirdString.StringRepresentation;
                        rfmgr.ThirdTextBoxValue = (thirdString.DefaultValue is String) ? thirdString.DefaultValue.ToString() : String.Empty;
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.ThirdTextBox;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.ThirdTextBox;
                    }
                    else if (attributeType is ListAttributeTypeView && firstList == null)
                    {
                        firstList = (ListAttributeTypeView)attributeType;
                        rfmgr.FirstOneToOneLabel = firstList.StringRepresentation;
                        if (firstList.List != null)
                        {
                            // A default-constructed struct has a null RelatedObject, which marks
                            // that no list item matched the default.
                            TorvoZo.Windows.Forms.OneToOneRelationStruct firstListSelectedObject = new TorvoZo.Windows.Forms.OneToOneRelationStruct();
                            List<TorvoZo.Windows.Forms.OneToOneRelationStruct> firstListObjects = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>(firstList.List.Length);
                            foreach (ListItemView listItem in firstList.List)
                            {
                                TorvoZo.Windows.Forms.OneToOneRelationStruct tmpListItem = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);
                                firstListObjects.Add(tmpListItem);
                                // The default is found by comparing each item with == against
                                // DefaultValue. The last matching item is preselected.
                                if (firstList.DefaultValue == listItem)
                                {
                                    firstListSelectedObject = tmpListItem;
                                }
                            }
                            rfmgr.FirstOneToOneObjects = firstListObjects.ToArray();
                            if (firstListSelectedObject.RelatedObject != null)
                            {
                                rfmgr.FirstOneToOneSelectedObject = firstListSelectedObject;
                            }
                        }
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.FirstOneToOne;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.FirstOneToOne;
                    }
                    else if (attributeType is ListAttributeTypeView && secondList == null)
                    {
                        secondList = (ListAttributeTypeView)attributeType;
                        rfmgr.SecondOneToOneLabel = secondList.StringRepresentation;
                        if (secondList.List != null)
                        {
                            TorvoZo.Windows.Forms.OneToOneRelationStruct secondListSelectedObject = new TorvoZo.Windows.Forms.OneToOneRelationStruct();
                            List<TorvoZo.Windows.Forms.OneToOneRelationStruct> secondListObjects = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>(secondList.List.Length);
                            foreach (ListItemView listItem in secondList.List)
                            {
                                TorvoZo.Windows.Forms.OneToOneRelationStruct tmpListItem = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);
                                secondListObjects.Add(tmpListItem);
                                if (secondList.DefaultValue == listItem)
                                {
                                    secondListSelectedObject = tmpListItem;
                                }
                            }
                            rfmgr.SecondOneToOneObjects = secondListObjects.ToArray();
                            if (secondListSelectedObject.RelatedObject != null)
                            {
                                rfmgr.SecondOneToOneSelectedObject = secondListSelectedObject;
                            }
                        }
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.SecondOneToOne;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.SecondOneToOne;
                    }
                    else if (attributeType is ListAttributeTypeView && thirdList == null)
                    {
                        thirdList = (ListAttributeTypeView)attributeType;
                        rfmgr.ThirdOneToOneLabel = thirdList.StringRepresentation;
                        if (thirdList.List != null)
                        {
                            TorvoZo.Windows.Forms.OneToOneRelationStruct thirdListSelectedObject = new TorvoZo.Windows.Forms.OneToOneRelationStruct();
                            List<TorvoZo.Windows.Forms.OneToOneRelationStruct> thirdListObjects = new List<TorvoZo.Windows.Forms.OneToOneRelationStruct>(thirdList.List.Length);
                            foreach (ListItemView listItem in thirdList.List)
                            {
                                TorvoZo.Windows.Forms.OneToOneRelationStruct tmpListItem = new TorvoZo.Windows.Forms.OneToOneRelationStruct(listItem, listItem.StringRepresentation);
                                thirdListObjects.Add(tmpListItem);
                                if (thirdList.DefaultValue == listItem)
                                {
                                    thirdListSelectedObject = tmpListItem;
                                }
                            }
                            rfmgr.ThirdOneToOneObjects = thirdListObjects.ToArray();
                            if (thirdListSelectedObject.RelatedObject != null)
                            {
                                rfmgr.ThirdOneToOneSelectedObject = thirdListSelectedObject;
                            }
                        }
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.ThirdOneToOne;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.ThirdOneToOne;
                    }
                    else if (attributeType is TimePeriodAttributeTypeView && firstPeriod == null)
                    {
                        firstPeriod = (TimePeriodAttributeTypeView)attributeType;
                        rfmgr.FirstPeriodLabel = firstPeriod.StringRepresentation;
                        // The start picker is bounded by LowerBound and the end picker by
                        // GreaterBound. Without a TimePeriodView default, the start picker shows
                        // LowerBound.StartDate and the end picker shows GreaterBound.StartDate.
                        rfmgr.FirstPeriodStartDatePickerMinDate = firstPeriod.LowerBound.StartDate;
                        rfmgr.FirstPeriodStartDatePickerMaxDate = firstPeriod.LowerBound.EndDate;
                        rfmgr.FirstPeriodStartDatePickerValue = (firstPeriod.DefaultValue is TimePeriodView) ? ((TimePeriodView)firstPeriod.DefaultValue).StartDate : firstPeriod.LowerBound.StartDate;
                        rfmgr.FirstPeriodEndDatePickerMinDate = firstPeriod.GreaterBound.StartDate;
                        rfmgr.FirstPeriodEndDatePickerMaxDate = firstPeriod.GreaterBound.EndDate;
                        rfmgr.FirstPeriodEndDatePickerValue = (firstPeriod.DefaultValue is TimePeriodView) ? ((TimePeriodView)firstPeriod.DefaultValue).EndDate : firstPeriod.GreaterBound.StartDate;
                        rfmgr.FirstPeriodIsSpecified = IsPeriodFilterSpecified(firstPeriod);
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.FirstPeriod;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.FirstPeriod;
                    }
                    else if (attributeType is TimePeriodAttributeTypeView && secondPeriod == null)
                    {
                        secondPeriod = (TimePeriodAttributeTypeView)attributeType;
                        rfmgr.SecondPeriodLabel = secondPeriod.StringRepresentation;
                        rfmgr.SecondPeriodStartDatePickerMinDate = secondPeriod.LowerBound.StartDate;
                        rfmgr.SecondPeriodStartDatePickerMaxDate = secondPeriod.LowerBound.EndDate;
                        rfmgr.SecondPeriodStartDatePickerValue = (secondPeriod.DefaultValue is TimePeriodView) ? ((TimePeriodView)secondPeriod.DefaultValue).StartDate : secondPeriod.LowerBound.StartDate;
                        rfmgr.SecondPeriodEndDatePickerMinDate = secondPeriod.GreaterBound.StartDate;
                        rfmgr.SecondPeriodEndDatePickerMaxDate = secondPeriod.GreaterBound.EndDate;
                        rfmgr.SecondPeriodEndDatePickerValue = (secondPeriod.DefaultValue is TimePeriodView) ? ((TimePeriodView)secondPeriod.DefaultValue).EndDate : secondPeriod.GreaterBound.StartDate;
                        rfmgr.SecondPeriodIsSpecified = IsPeriodFilterSpecified(secondPeriod);
                        rfmgr.VisibleControls |= Controls4GenericWindowEnum.SecondPeriod;
                        rfmgr.EnabledControls |= Controls4GenericWindowEnum.SecondPeriod;
                    }
                }

                // DialogResult is read as soon as the event returns, as with the addressee window.
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(rfmgr, null));
                cancelledByUser = rfmgr.DialogResult == System.Windows.Forms.DialogResult.Cancel;
                if (rfmgr.DialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    // Capacity 8 is the total number of slots. Attributes are added as strings,
                    // then lists, then periods, whatever the order of the types.
                    List<AttributeView> attributes = new List<AttributeView>(8);
                    if (firstString != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = firstString.Id;
                        tmpAttribute.Value = rfmgr.FirstTextBoxValue;
                        attributes.Add(tmpAttribute);
                    }
                    if (secondString != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = secondString.Id;
                        tmpAttribute.Value = rfmgr.SecondTextBoxValue;
                        attributes.Add(tmpAttribute);
                    }
                    if (thirdString != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = thirdString.Id;
                        tmpAttribute.Value = rfmgr.ThirdTextBoxValue;
                        attributes.Add(tmpAttribute);
                    }
                    if (firstList != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = firstList.Id;
                        // The attribute value is the selected item only when it is a ListItemView,
                        // otherwise null. This also covers a list with no selection.
                        tmpAttribute.Value = rfmgr.FirstOneToOneSelectedObject.RelatedObject is ListItemView ? rfmgr.FirstOneToOneSelectedObject.RelatedObject : null;
                        attributes.Add(tmpAttribute);
                    }
                    if (secondList != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = secondList.Id;
                        tmpAttribute.Value = rfmgr.SecondOneToOneSelectedObject.RelatedObject is ListItemView ? rfmgr.SecondOneToOneSelectedObject.RelatedObject : null;
                        attributes.Add(tmpAttribute);
                    }
                    if (thirdList != null)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = thirdList.Id;
                        tmpAttribute.Value = rfmgr.ThirdOneToOneSelectedObject.RelatedObject is ListItemView ? rfmgr.ThirdOneToOneSelectedObject.RelatedObject : null;
                        attributes.Add(tmpAttribute);
                    }
                    // A period adds an attribute only when the dialog marks it as specified. An
                    // unspecified period is left out entirely rather than sent as null.
                    if (firstPeriod != null && rfmgr.FirstPeriodIsSpecified)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = firstPeriod.Id;
                        tmpAttribute.Value = rfmgr.FirstPeriodIsSpecified ? new TimePeriodView(rfmgr.FirstPeriodStartDatePickerValue, rfmgr.FirstPeriodEndDatePickerValue) : null;
                        attributes.Add(tmpAttribute);
                    }
                    if (secondPeriod != null && rfmgr.SecondPeriodIsSpecified)
                    {
                        AttributeView tmpAttribute = new AttributeView();
                        tmpAttribute.AttributeTypeId = secondPeriod.Id;
                        tmpAttribute.Value = rfmgr.SecondPeriodIsSpecified ? new TimePeriodView(rfmgr.SecondPeriodStartDatePickerValue, rfmgr.SecondPeriodEndDatePickerValue) : null;
                        attributes.Add(tmpAttribute);
                    }

                    return attributes.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// A period filter counts as specified when its default is a TimePeriodView that narrows
        /// the full range. DefaultValue must be null or a TimePeriodView, because the cast throws
        /// for other types. For example, with bounds from day 1 to day 30, a default from day 1 to
        /// day 30 gives false, and a default from day 5 to day 30 gives true.
        /// </summary>
        private Boolean IsPeriodFilterSpecified(TimePeriodAttributeTypeView attributeType)
        {
            TimePeriodView defaultValue = (TimePeriodView)attributeType.DefaultValue;
            return defaultValue != null && (defaultValue.StartDate != attributeType.LowerBound.StartDate || defaultValue.EndDate != attributeType.GreaterBound.EndDate);
        }

        /// <summary>
        /// Rebuilds the pad for a report type. It creates the pad if missing, re-indexes the
        /// reports by Id, and lays out one Specific button per report. It then records the start
        /// panel, refreshes button states, and raises a change notification for ReportsPad.
        /// </summary>
        private void UpdateReportsPad(ReportTypeEnum reportType)
        {
            if (ReportsPad == null)
            {
                ReportsPad = new ActionPad();
            }

            // Cleared first so reports from an earlier type do not stay reachable through DoAction
            // or the enabled check.
            _reportsDictionary.Clear();
            ReportView[] reports = ReportServiceManager.MyInstance.GetReports(_currentContext.Login, _currentContext.Shift, reportType);
            if (reports != null && reports.Length > 0)
            {
                foreach (ReportView r in reports)
                {
                    _reportsDictionary[r.Id] = r;
                }
            }

            // The reports array is passed as returned, so a null or empty result still reaches the
            // helper. Null context or login parts give a null services login.
            HelperClass.ComputesActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, HelperClass.ActionPadTypeToComputeEnum.MediumSizeActionPad, reports, ActionPadActionEnum.Specific, ReportsPad, false);
            _actionPadStartPanel = ReportsPad != null ? ReportsPad.CurrentPanel : null;
            HelperClass.UpdateActionPadButtonsGeneric(_currentContext != null ? _currentContext.Login : null, this, ReportsPad);

            OnPropertyChanged(new PropertyChangedEventArgs("ReportsPad"));
        }
        #endregion
        #endregion
    }
}
