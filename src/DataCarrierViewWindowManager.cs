/*
 * Manages a touch-screen window that shows a data carrier read from a medium as a three-level tree
 * of carrier, applications and permissions, together with the reports and action pad that belong
 * to the selected node. LoadDataCarrierInformation reads the carrier, rebuilds the tree and
 * restores the former selection by Id. Setting SelectedNode then fetches that node's reports and
 * calls UpdateDataCarrierViewPad, which refreshes the action map and rebuilds the pad. Action
 * handling validates an action for the selected level, asks for attribute input through secondary
 * windows, and then either performs the action or collects product operations and closes the
 * window. Service calls take the login, shift, transaction and product operation held in the
 * shared Context.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Defines the composite window manager for the class <see cref="DataCarrierViewWindowManager"/>, it is used to manage data carrier
	/// and its applications and permissions and trigger their actions.
	/// </summary>
	internal class DataCarrierViewWindowManager : Torvozo.CashDeskPresentationLayer.DataCarrierViewWindowManager
	{
		#region Constants

		/// <summary>
		/// Text domain passed with every FindMessage lookup; the LocalizationEnum values are the
		/// message numbers inside this domain.
		/// </summary>
		private const int _cLocalizationDomain = 19;

		#endregion

		#region Inner Enumerations

		/// <summary>
		/// Each member's implicit value, from TitleText at 0 to Permission at 7, is the message
		/// number FindMessage looks up, so reordering or inserting members changes which text is
		/// shown.
		/// </summary>
		private enum LocalizationEnum
		{
			TitleText,
			ControlHeaderText,
			DefinitionText,
			ConfirmAction,
			Action,
			DataCarrier,
			Application,
			Permission,
		}

		#endregion

		#region Fields

		/// <summary>
		/// Supplies login, shift, transaction and product operation to the service calls; it is set
		/// once in the constructor after the null check.
		/// </summary>
		private Context _context;
		/// <summary>
		/// Number of permission nodes added during the last tree rebuild; it is reset to zero
		/// before each rebuild.
		/// </summary>
		private int _permissionsCount;
		/// <summary>
		/// Medium reused when the tree is reloaded after an eject or a successful encode;
		/// LoadDataCarrierInformation sets it to Manual only when Manual was requested, and to
		/// Default otherwise.
		/// </summary>
		private DataCarrierLoadingMediumEnum _loadingMedium = DataCarrierLoadingMediumEnum.Auto;
		private System.Windows.Forms.Control _actionPadStartPanel;
		private DataCarrierView _dataCarrierView;
		/// <summary>
		/// Actions available for the selected node, keyed by action Id; UpdateDataCarrierViewPad
		/// rebuilds it, and Action buttons are matched against it by their first reference Id.
		/// </summary>
		private System.Collections.Generic.Dictionary<String, DataCarrierActionView> _actions =
						new System.Collections.Generic.Dictionary<String, DataCarrierActionView>();
		/// <summary>
		/// Action pad definition read in the constructor, either inline text or the contents of a
		/// file; while it is null or empty the pad is never computed.
		/// </summary>
		private String _actionPadString;
		/// <summary>
		/// Disposed in Dispose together with the default image below.
		/// </summary>
		private Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Actions.Ticket-View");
		private Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Ticket-View", 32, 32);
		/// <summary>
		/// Tree root built by the last successful load; it is null when no carrier was read.
		/// </summary>
		private TreeNode _rootNode;
		/// <summary>
		/// Backing field for SelectedNode; assign through the property so that the reports and the
		/// pad follow the selection.
		/// </summary>
		private TreeNode _selectedNode;
		private ImageList _nodeImageList;
		/// <summary>
		/// Reports of the selected node paired with their display strings, or null when there are
		/// none.
		/// </summary>
		private OneToOneRelationStruct[] _reportViews;
		/// <summary>
		/// Medium that the last read actually used, which becomes Manual when the manual fallback
		/// ran; a Manual value stops the reload after an encode.
		/// </summary>
		private DataCarrierLoadingMediumEnum _lastUsedMedium = DataCarrierLoadingMediumEnum.Auto;
		/// <summary>
		/// Created with the manager; Dispose detaches its click handler, disposes it and sets the
		/// field to null.
		/// </summary>
		private ActionPad _dataCarrierViewPad = new ActionPad();
		/// <summary>
		/// Product operations collected by a ShowCorrespondingProductOperations action just before
		/// the window asks to be closed with OK.
		/// </summary>
		private ProductOperationView[] _operationsToAdd;

		#endregion

		#region Constructors

		public DataCarrierViewWindowManager(Context context)
		{
			if (context == null)
			{
				throw new System.ArgumentNullException("context");
			}

			_context = context;

			// Use the touch screen layout.
			this.ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.TouchScreen;
			this.Size = PresentationLayerHelper.cStandardWindowSize;

			// A missing touch-screen right counts as granted, so the extension is on unless the
			// right exists and its Value is false.
			ValidationView rightAsValidationView = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
			this.UseTouchScreenExtension = ((rightAsValidationView == null)
                                            || rightAsValidationView.Value);

			// Use standard window properties.
			this.TitleIcon = _defaultIcon;
			String titleText = FindMessage(LocalizationEnum.TitleText);
			if (!String.IsNullOrEmpty(titleText))
			{
				this.TitleText = titleText;
			}
			String definitionText = FindMessage(LocalizationEnum.DefinitionText);
			if (!String.IsNullOrEmpty(definitionText))
			{
				this.DefinitionText = definitionText;
			}
			this.DefinitionImage = _defaultImage;

			// Compute the action pad string.
			ActionPadView mainActionPadAsView = ActionPadServiceManager.MyInstance.GetMainActionPad(
                _context.Login.GetServicesLogin(), ActionPadRoleEnum.DataCarrier);
			// Without a main action pad for the data-carrier role, the string stays null and
			// UpdateDataCarrierViewPad returns at once, leaving the pad empty.
			if (mainActionPadAsView != null)
			{
				if (mainActionPadAsView.XmlMedium == XmlMediumEnum.Text)
				{
					_actionPadString = mainActionPadAsView.Value;
				}
				else
				{
					// For any medium other than Text, Value is treated as a file path and the
					// file's text becomes the definition; a failed read throws out of the
					// constructor.
					_actionPadString = File.ReadAllText(mainActionPadAsView.Value);
				}
			}

			// Update the action pad.
			UpdateDataCarrierViewPad();

			// No node is selected yet, so the pad built just above contains no data-carrier
			// actions; the click handler is attached only after this first build.
			DataCarrierViewPad.ButtonClicked += new EventHandler(DataCarrierViewPad_ButtonClicked);
		}

		#endregion

		#region Properties

		public override System.Windows.Forms.TreeNode RootNode
		{
			get { return _rootNode; }
		}

		public override System.Windows.Forms.TreeNode SelectedNode
		{
			get { return _selectedNode; }
			// Rebuilding the reports and the pad calls services, so the wait cursor is shown for
			// the whole assignment and the saved cursor is put back at the end.
			set
			{
				System.Windows.Forms.Cursor savedCursor = this.Cursor;
				this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
				// Assigning the node that is already selected changes nothing; only the cursor and
				// the issuing follow-up are toggled.
				if (this.SelectedNode != value)
				{
					// Issuing follow-up is switched off while the selection is rebuilt and
					// switched back on after the block, even when the selection did not change.
					IssuingManager.EnableIssuingFollowUp(false, this);
					_selectedNode = value;
					// Cleared first, so a node whose ancestors do not match one of the three
					// levels below ends up with no reports.
					_reportViews = null;
					ReportView[] reporViewsAsArray = null;
					// The report query depends on the node's level: a carrier node, an application
					// under a carrier, or a permission under an application under a carrier. The
					// ancestors' Tags supply the remaining arguments.
					if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierView))
					{
						DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Tag;
						reporViewsAsArray = DataCarrierServiceManager.MyInstance.GetDataCarrierReports(_context.Login,
                            _context.Shift, _context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView);
					}
					else if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierApplicationView)
									&& (this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierView))
					{
						DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Tag;
						DataCarrierApplicationView applicationViewAsDataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Tag;
						reporViewsAsArray = DataCarrierServiceManager.MyInstance.GetApplicationReports(_context.Login,
                            _context.Shift, _context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView,
                            applicationViewAsDataCarrierApplicationView);
					}
					else if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierPermissionView)
									&& (this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierApplicationView)
									&& (this.SelectedNode.Parent.Parent != null) && (this.SelectedNode.Parent.Parent.Tag is DataCarrierView))
					{
						DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Parent.Tag;
						DataCarrierApplicationView applicationViewAsDataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Parent.Tag;
						DataCarrierPermissionView permissionViewAsDataCarrierPermissionView = (DataCarrierPermissionView)this.SelectedNode.Tag;
						reporViewsAsArray = DataCarrierServiceManager.MyInstance.GetPermissionReports(_context.Login,
                            _context.Shift, _context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView,
                            applicationViewAsDataCarrierApplicationView, permissionViewAsDataCarrierPermissionView);
					}

					// A null or empty result leaves Reports null rather than an empty array.
					if ((reporViewsAsArray != null) && (reporViewsAsArray.Length > 0))
					{
						System.Collections.Generic.List<OneToOneRelationStruct> oneToOneRelationStructList =
							new System.Collections.Generic.List<OneToOneRelationStruct>(reporViewsAsArray.Length);
						foreach (ReportView currentReportView in reporViewsAsArray)
						{
							oneToOneRelationStructList.Add(new OneToOneRelationStruct(currentReportView,
								currentReportView.StringRepresentation));
						}
						_reportViews = oneToOneRelationStructList.ToArray();
					}

					// Listeners are told about the new selection and its reports before the pad is
					// rebuilt with the new node's actions.
					this.OnPropertyChanged(new PropertyChangedEventArgs("SelectedNode"));
					this.OnPropertyChanged(new PropertyChangedEventArgs("Reports"));
					this.UpdateDataCarrierViewPad();
				}
				IssuingManager.EnableIssuingFollowUp(true, this);
				this.Cursor = savedCursor;
			}
		}

		public override System.Windows.Forms.ImageList NodeImageList
		{
			get { return _nodeImageList; }
		}

		public override OneToOneRelationStruct[] Reports
		{
			get { return _reportViews; }
		}

		public override ActionPad DataCarrierViewPad
		{
			get { return _dataCarrierViewPad; }
		}

		public ProductOperationView[] OperationsToAdd
		{
			get { return _operationsToAdd; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Looks the text up in the localization file under the class's domain, using the enum
		/// member's integer value as the message number; the constructor keeps its defaults when
		/// the result is null or empty.
		/// </summary>
		private static String FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(
				MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		/// <summary>
		/// Detaches the click handler and disposes the pad, releases the default icon and image,
		/// and calls DontUseAnyMoreReports after the UseReport calls made by the report getters.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_dataCarrierViewPad != null)
				{
					_dataCarrierViewPad.ButtonClicked -=
						new EventHandler(this.DataCarrierViewPad_ButtonClicked);
					_dataCarrierViewPad.Dispose();
					_dataCarrierViewPad = null;
				}
				if (_defaultIcon != null)
				{
					_defaultIcon.Dispose();
				}
				if (_defaultImage != null)
				{
					_defaultImage.Dispose();
				}
				ReportServiceManager.MyInstance.DontUseAnyMoreReports();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Only ActionButton senders are handled; the button, this manager and the pad are passed
		/// to the generic helper together with the login.
		/// </summary>
		private void DataCarrierViewPad_ButtonClicked(object sender, EventArgs e)
		{
			if (sender is ActionButton)
			{
				ActionButton button = (ActionButton)sender;
				HelperClass.DoActionGeneric(_context.Login, this, DataCarrierViewPad, button);
			}
		}

		/// <summary>
		/// Decides whether a pad button is enabled. Nothing is enabled while the pad is disabled.
		/// An Action needs its first reference Id to be a key of the current actions, and AddGroup
		/// needs a non-empty first reference. AddItem, AddText, EjectContainer and Close are on,
		/// and any other action type, AddFlow included, is off.
		/// </summary>
		private Boolean GetActionInfoEnabledValue(ActionInfoView actionInfo)
		{
			// Entry and exit are traced only when method call tracking is on; the finally block
			// traces the exit on every return path.
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
			}
			try
			{
				if ((actionInfo == null) || !DataCarrierViewPad.Enabled)
				{
					return false;
				}

				switch (actionInfo.Action)
				{
					case ActionPadActionEnum.Action:
						// Checks whether the action is in the actions.
						return ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0)
                                && (!String.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
							&& _actions.ContainsKey(actionInfo.ReferenceIds[0]));
					case ActionPadActionEnum.AddGroup:
						// Checks whether a reference is given.
						return ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0)
                                && (!String.IsNullOrEmpty(actionInfo.ReferenceIds[0])));
					case ActionPadActionEnum.AddItem:
					case ActionPadActionEnum.AddText:
					case ActionPadActionEnum.EjectContainer:
					case ActionPadActionEnum.Close:
						// nothing to be done, always enabled
						return true;
					default:
						return false;
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
				}
			}
		}

		/// <summary>
		/// Returns the pad panel that was captured after the last pad rebuild.
		/// </summary>
		private Control GetActionPadStartPanel()
		{
			return _actionPadStartPanel;
		}

		/// <summary>
		/// Carries out a pad action for the selected node. EjectContainer ejects the carrier and,
		/// unless the ejection is refused, reloads the tree from the remembered medium. An Action
		/// looks up its data-carrier action by the first reference Id, validates it at the node's
		/// level and gathers attributes. It then either performs an encode or collects product
		/// operations for the caller. buttonUsesBlocked appears only in the trace.
		/// </summary>
		private Boolean DoAction(ActionInfoView actionInfo, Boolean buttonUsesBlocked)
		{
			if (actionInfo == null)
			{
				return false;
			}
			// The Add actions and Close (the generic handler closes the window) report false. Every other path below
			// returns doBreak, which is always true.
			if ((actionInfo.Action == ActionPadActionEnum.AddGroup) || (actionInfo.Action == ActionPadActionEnum.AddItem)
                || (actionInfo.Action == ActionPadActionEnum.AddText) || (actionInfo.Action == ActionPadActionEnum.AddFlow)
                || (actionInfo.Action == ActionPadActionEnum.Close))
			{
				// nothing to be done, usually is internally overridden.
				return false;
			}

			// The wait cursor is set here and the saved cursor is restored in the finally block,
			// so every return below restores it.
			System.Windows.Forms.Cursor savedCursor = this.Cursor;
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			Boolean doBreak = true;

			// Window managers created for attribute input are disposed in the finally block,
			// whatever path leaves the method.
			DataCarrierApplicationWindowManager dataCarrierApplicationWindowManager = null;
			DataCarrierPermissionWindowManager dataCarrierPermissionWindowManager = null;
			//
			// log method call
			//
			if (TraceHelper.UseMethodCallTracking)
			{
				TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(),
					String.Format("{0};usesBlocked={1}", actionInfo.Action, buttonUsesBlocked));
			}
			try
			{
				// Handles an eject card action.
				if (actionInfo.Action == ActionPadActionEnum.EjectContainer)
				{
					ValidationView validationResult = DataCarrierServiceManager.MyInstance.EjectDataCarrier();
					Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationResult);
					// A null validation result counts as success and the tree is reloaded; only an
					// explicit false stops here.
					if ((validationResult != null) && !validationResult.Value)
					{
						return doBreak;
					}
					// _loadingMedium holds Default or Manual, as last stored by
					// LoadDataCarrierInformation.
					LoadDataCarrierInformation(this, _loadingMedium);
				}
				// Handles data carrier or application or permission actions for the action pad.
				else if (actionInfo.Action == ActionPadActionEnum.Action)
				{
					// Missing reference Ids, or an Id not found in the current actions, fall
					// through to the final return without doing anything.
					if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0 && this._actions.ContainsKey(actionInfo.ReferenceIds[0]))
					{
						DataCarrierActionView dataCarrierActionView = this._actions[actionInfo.ReferenceIds[0]];
						if (dataCarrierActionView != null)
						{
							// Fetchs the selected data carrier view, application view and permission view if needed.
							DataCarrierView dataCarrierView = null;
							DataCarrierApplicationView dataCarrierApplicationView = null;
							DataCarrierPermissionView dataCarrierPermissionView = null;
							// The node's level decides which views are read: a carrier node alone,
							// an application with its parent carrier, or a permission with its
							// application and grandparent carrier. The views that do not apply
							// stay null.
							if (this.SelectedNode.Tag is DataCarrierView)
							{
								dataCarrierView = (DataCarrierView)this.SelectedNode.Tag;
							}
							else if (this.SelectedNode.Tag is DataCarrierApplicationView)
							{
								dataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Tag;
								dataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Tag;
							}
							else if (this.SelectedNode.Tag is DataCarrierPermissionView)
							{
								dataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Parent.Tag;
								dataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Parent.Tag;
								dataCarrierPermissionView = (DataCarrierPermissionView)this.SelectedNode.Tag;
							}

							// validate the action
							ValidationView validationView = null;
							if (this.SelectedNode.Tag is DataCarrierView)
							{
								validationView = DataCarrierServiceManager.MyInstance.ValidateDataCarrierAction(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierActionView);
							}
							else if (this.SelectedNode.Tag is DataCarrierApplicationView)
							{
								validationView = DataCarrierServiceManager.MyInstance.ValidateApplicationAction(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierApplicationView, dataCarrierActionView);
							}
							else if (this.SelectedNode.Tag is DataCarrierPermissionView)
							{
								validationView = DataCarrierServiceManager.MyInstance.ValidatePermissionAction(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierApplicationView, dataCarrierPermissionView, dataCarrierActionView);
							}
							// The cursor is set back to default before a refusal is shown, so the
							// message does not appear under the wait cursor.
							if ((validationView != null) && !validationView.Value)
							{
								this.Cursor = System.Windows.Forms.Cursors.Default;
							}
							Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
							if ((validationView != null) && !validationView.Value)
							{
								return doBreak;
							}

							// Computes the secondary window label and the attribute types.
							AttributeTypeView[] attributeTypesAsArray = null;
							AttributeView[] passedAttributes = null;
							Control preferredControlForInput = null;
							IListDataControlManager preferredControlForInputManager = null;
							// The label starts with the action text and the localized colon; each
							// level then appends a space and the selected carrier, application or
							// permission text.
							String secondaryWindowLabel = dataCarrierActionView.StringRepresentation + LocalizedText.Colon;
							String actionWindowForListValues = null;
							if (this.SelectedNode.Tag is DataCarrierView)
							{
								secondaryWindowLabel = secondaryWindowLabel + " " + dataCarrierView.StringRepresentation;
								attributeTypesAsArray = DataCarrierServiceManager.MyInstance.GetDataCarrierActionAttributeTypes(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierActionView);
								if ((attributeTypesAsArray != null) && (attributeTypesAsArray.Length > 0))
								{
									// At the carrier level only the first list attribute type gets
									// a list control, and the remaining types are not passed on.
									// If none of the types is a list type, the default-value
									// attributes built in the loop are used instead.
									foreach (AttributeTypeView currentAttributeType in attributeTypesAsArray)
									{
										if (currentAttributeType is ListAttributeTypeView)
										{
											actionWindowForListValues = currentAttributeType.Id;
											preferredControlForInputManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(
												(ListAttributeTypeView)currentAttributeType);
											preferredControlForInput = new ControlListData(preferredControlForInputManager);
											break;
										}
									}
								}
							}
							else if (this.SelectedNode.Tag is DataCarrierApplicationView)
							{
								secondaryWindowLabel = secondaryWindowLabel + " " + dataCarrierApplicationView.StringRepresentation;
								attributeTypesAsArray = DataCarrierServiceManager.MyInstance.GetApplicationActionAttributeTypes(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierApplicationView, dataCarrierActionView);
								if ((attributeTypesAsArray != null) && (attributeTypesAsArray.Length > 0))
								{
									// The number of attribute types picks the input. One list type
									// gives a list control, exactly three use the application
									// window, and more than three use the permission window. Any
									// other count, such as two types or one non-list type, falls
									// back to default values without a window.
									if (attributeTypesAsArray.Length == 1 && attributeTypesAsArray[0] is ListAttributeTypeView)
									{
										actionWindowForListValues = attributeTypesAsArray[0].Id;
										preferredControlForInputManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(
											(ListAttributeTypeView)attributeTypesAsArray[0]);
										preferredControlForInput = new ControlListData(preferredControlForInputManager);
									}
									else if (attributeTypesAsArray.Length == 3)
									{
										dataCarrierApplicationWindowManager = new DataCarrierApplicationWindowManager(attributeTypesAsArray);
									}
									else if (attributeTypesAsArray.Length > 3)
									{
										dataCarrierPermissionWindowManager = new DataCarrierPermissionWindowManager(
                                            _context, dataCarrierView, dataCarrierApplicationView,
                                            dataCarrierPermissionView, dataCarrierActionView, attributeTypesAsArray);
									}
								}
							}
							else if (this.SelectedNode.Tag is DataCarrierPermissionView)
							{
								secondaryWindowLabel = secondaryWindowLabel + " " + dataCarrierPermissionView.StringRepresentation;
								attributeTypesAsArray = DataCarrierServiceManager.MyInstance.GetPermissionActionAttributeTypes(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation,
									dataCarrierView, dataCarrierApplicationView, dataCarrierPermissionView, dataCarrierActionView);
								if ((attributeTypesAsArray != null) && (attributeTypesAsArray.Length > 0))
								{
									// Same choice by count as at the application level, except
									// that the permission view now carries a value when it is
									// passed to the permission window.
									if (attributeTypesAsArray.Length == 1 && attributeTypesAsArray[0] is ListAttributeTypeView)
									{
										actionWindowForListValues = attributeTypesAsArray[0].Id;
										preferredControlForInputManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(
											(ListAttributeTypeView)attributeTypesAsArray[0]);
										preferredControlForInput = new ControlListData(preferredControlForInputManager);
									}
									else if (attributeTypesAsArray.Length == 3)
									{
										dataCarrierApplicationWindowManager = new DataCarrierApplicationWindowManager(attributeTypesAsArray);
									}
									else if (attributeTypesAsArray.Length > 3)
									{
										dataCarrierPermissionWindowManager = new DataCarrierPermissionWindowManager(
                                            _context, dataCarrierView, dataCarrierApplicationView,
                                            dataCarrierPermissionView, dataCarrierActionView, attributeTypesAsArray);
									}
								}
							}

							// show the secondary window
							Boolean loop = true;
							// Runs once, unless the single product operation found by a
							// ShowCorrespondingProductOperations action fails validation; in that
							// case the input is asked for again.
							while (loop)
							{
								loop = false;
								if (preferredControlForInput != null)
								{
									SecondaryWindowManager secondaryWindowManager = new SecondaryWindowManager();
									secondaryWindowManager.ValidationLayout = SecondaryWindowForm.ValidationLayoutEnum.TouchScreenOkCancel;
									secondaryWindowManager.TitleIcon = this.TitleIcon;
									secondaryWindowManager.DefinitionImage = this.DefinitionImage;
									secondaryWindowManager.DefinitionText = this.DefinitionText;
									secondaryWindowManager.TitleText = this.TitleText;
									secondaryWindowManager.ControlHeader = secondaryWindowLabel;
									secondaryWindowManager.Size = PresentationLayerHelper.cSecondaryWindowSmallSize;

									// The DialogResult is read straight after the event is raised,
									// so only OK continues; any other result ends the action.
									OnSecondaryWindowRequired(new SecondaryWindowEventArgs(secondaryWindowManager, preferredControlForInput));
									if (secondaryWindowManager.DialogResult != DialogResult.OK)
									{
										return doBreak;
									}

									this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
									if ((preferredControlForInput is ControlListData) && (preferredControlForInputManager != null))
									{
										// The list manager's Value is cast to ListItem, and with
										// no item picked the attribute carries a null value. The
										// attribute gets a fresh Guid as its Id and the list
										// attribute type's Id as its type.
										ListItem listItem = (ListItem)preferredControlForInputManager.Value;
										ListItemView listItemView = null;
										if (listItem != null)
										{
											listItemView = new ListItemView(listItem.Id, listItem.Name);
										}
										passedAttributes = new AttributeView[] { new AttributeView(System.Guid.NewGuid().ToString(), null, actionWindowForListValues, 
                                            listItemView, 0) };
									}
								}
								else if (dataCarrierApplicationWindowManager != null)
								{
									dataCarrierApplicationWindowManager.ControlHeader = secondaryWindowLabel;
									this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(dataCarrierApplicationWindowManager, null));
									if (dataCarrierApplicationWindowManager.DialogResult != DialogResult.OK)
									{
										return doBreak;
									}

									this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
									passedAttributes = dataCarrierApplicationWindowManager.Attributes;
								}
								else if (dataCarrierPermissionWindowManager != null)
								{
									dataCarrierPermissionWindowManager.ControlHeader = secondaryWindowLabel;
									this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(dataCarrierPermissionWindowManager, null));
									if (dataCarrierPermissionWindowManager.DialogResult != DialogResult.OK)
									{
										return doBreak;
									}

									this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
									passedAttributes = dataCarrierPermissionWindowManager.Attributes;
								}
								else if ((attributeTypesAsArray != null) && (attributeTypesAsArray.Length > 0))
								{
									System.Collections.Generic.List<AttributeView> attributeViewList =
										new System.Collections.Generic.List<AttributeView>(attributeTypesAsArray.Length);

									// Indices are zero-padded to Length / 10 + 1 digits. For
									// example, 5 types give the format "0" and Ids such as
									// "Type-3", while 12 types give "00" and Ids "Type-00" to
									// "Type-11".
									String indexFormatString =
										new String('0', (attributeTypesAsArray.Length / 10) + 1);
									for (int i = 0; i < attributeTypesAsArray.Length; i++)
									{
										attributeViewList.Add(new AttributeView(attributeTypesAsArray[i].Id + "-" + i.ToString(indexFormatString),
											attributeTypesAsArray[i].StringRepresentation + "-" + i.ToString(indexFormatString), attributeTypesAsArray[i].Id,
											attributeTypesAsArray[i].DefaultValue, 0));
									}
									passedAttributes = attributeViewList.ToArray();
								}

								// depending on action type perform data carrier action, application action or permission action or show the to be processed product operaitons
								if (dataCarrierActionView.Type == DataCarrierActionTypeEnum.EncodeAutomatically ||
									dataCarrierActionView.Type == DataCarrierActionTypeEnum.EncodeManually)
								{
									// Asks the operator to confirm the action message box
									StandardMessageBoxButtons answer = StandardMessageBoxButtons.Yes;
									// EncodeManually never asks for confirmation.
									// EncodeAutomatically asks only when there are fewer than two
									// attribute types, and answer stays Yes in every other case.
									if (dataCarrierActionView.Type != DataCarrierActionTypeEnum.EncodeManually)
									{
										if ((attributeTypesAsArray == null) || (attributeTypesAsArray.Length < 2))
										{
											String confirmationMessage = FindMessage(LocalizationEnum.ConfirmAction);
											// The question lists the action and then the selected
											// carrier, application or permission, each on its own
											// line.
											confirmationMessage = confirmationMessage + '\n' + FindMessage(LocalizationEnum.Action) + LocalizedText.Colon + " " +
												dataCarrierActionView.StringRepresentation;
											if (this.SelectedNode.Tag is DataCarrierView)
											{
												confirmationMessage = confirmationMessage + '\n' + FindMessage(LocalizationEnum.DataCarrier) +
													LocalizedText.Colon + " " + dataCarrierView.StringRepresentation;
											}
											else if (this.SelectedNode.Tag is DataCarrierApplicationView)
											{
												confirmationMessage = confirmationMessage + '\n' + FindMessage(LocalizationEnum.Application) +
													LocalizedText.Colon + " " + dataCarrierApplicationView.StringRepresentation;
											}
											else if (this.SelectedNode.Tag is DataCarrierPermissionView)
											{
												confirmationMessage = confirmationMessage + '\n' + FindMessage(LocalizationEnum.Permission) +
													LocalizedText.Colon + " " + dataCarrierPermissionView.StringRepresentation;
											}
											answer = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, confirmationMessage, String.Empty);
										}
									}
									if (answer == StandardMessageBoxButtons.Yes)
									{
										ValidationView resultValidationView = null;
										if (this.SelectedNode.Tag is DataCarrierView)
										{
											resultValidationView = DataCarrierServiceManager.MyInstance.PerformDataCarrierAction(_context.Login, _context.Shift,
												_context.Transaction, _context.ProductOperation,
												dataCarrierView, dataCarrierActionView, passedAttributes);
										}
										else if (this.SelectedNode.Tag is DataCarrierApplicationView)
										{
											resultValidationView = DataCarrierServiceManager.MyInstance.PerformApplicationAction(_context.Login, _context.Shift,
												_context.Transaction, _context.ProductOperation,
												dataCarrierView, dataCarrierApplicationView, dataCarrierActionView, passedAttributes);
										}
										else if (this.SelectedNode.Tag is DataCarrierPermissionView)
										{
											resultValidationView = DataCarrierServiceManager.MyInstance.PerformPermissionAction(_context.Login, _context.Shift,
												_context.Transaction, _context.ProductOperation,
												dataCarrierView, dataCarrierApplicationView, dataCarrierPermissionView,
												dataCarrierActionView, passedAttributes);
										}

										// The cursor returns to default before the result message
										// is shown.
										this.Cursor = System.Windows.Forms.Cursors.Default;
										Torvozo.Application.HelperClass.ShowValidationViewMessage(this, resultValidationView);

										// Reloads the tree by using the same medium again in case of change requests, only
										if ((dataCarrierActionView.Type != DataCarrierActionTypeEnum.EncodeManually) &&
											((resultValidationView == null) || resultValidationView.Value) &&
											_lastUsedMedium != DataCarrierLoadingMediumEnum.Manual)
										{
											// The reload runs only for EncodeAutomatically, when
											// the result is null or true, and when the last read
											// neither used nor fell back to Manual; the remembered
											// _loadingMedium is passed, not _lastUsedMedium.
											LoadDataCarrierInformation(this, _loadingMedium);
										}
									}
								}
								else if (dataCarrierActionView.Type == DataCarrierActionTypeEnum.ShowCorrespondingProductOperations)
								{
									// retrieve the to be added product operation
									ProductOperationView[] passedProductOperationViews = null;
									// Product operations are fetched at the node's level, using
									// the attributes gathered above.
									if (this.SelectedNode.Tag is DataCarrierView)
									{
										passedProductOperationViews =
											DataCarrierServiceManager.MyInstance.GetProductOperationsFromDataCarrierAction(_context.Login, _context.Shift,
											_context.Transaction, _context.ProductOperation,
											dataCarrierView, dataCarrierActionView, passedAttributes);
									}
									else if (this.SelectedNode.Tag is DataCarrierApplicationView)
									{
										passedProductOperationViews =
											DataCarrierServiceManager.MyInstance.GetProductOperationsFromApplicationAction(_context.Login, _context.Shift,
											_context.Transaction, _context.ProductOperation,
											dataCarrierView, dataCarrierApplicationView, dataCarrierActionView, passedAttributes);
									}
									else if (this.SelectedNode.Tag is DataCarrierPermissionView)
									{
										passedProductOperationViews =
											DataCarrierServiceManager.MyInstance.GetProductOperationsFromPermissionAction(_context.Login, _context.Shift,
											_context.Transaction, _context.ProductOperation,
											dataCarrierView, dataCarrierApplicationView, dataCarrierPermissionView,
											dataCarrierActionView, passedAttributes);
									}

									// validate the product operation
									if (passedProductOperationViews != null && passedProductOperationViews.Length == 1 &&
										passedProductOperationViews[0] != null && passedProductOperationViews[0].Type != ProductOperationTypeEnum.OtherCardService)
									{
										// Only a single non-null operation that is not
										// OtherCardService is validated; several operations, none,
										// or an OtherCardService operation are passed on without
										// this check.
										ValidationView resultValidationView = TransactionServiceManager.MyInstance.
											ValidateProductOperation(_context.Login, _context.Shift, _context.Transaction,
												passedProductOperationViews[0]);
										Torvozo.Application.HelperClass.ShowValidationViewMessage(this, resultValidationView);
										if ((resultValidationView != null) && !resultValidationView.Value)
										{
											// A refused operation restarts the loop, which shows
											// the same input window with the same label again if
											// one was chosen.
											loop = true;
										}
									}

									if (!loop)
									{
										this.Cursor = System.Windows.Forms.Cursors.Default;
										// The operations become visible through OperationsToAdd;
										// the window then sets its result to OK and asks to be
										// closed.
										_operationsToAdd = passedProductOperationViews;
										this.DialogResult = System.Windows.Forms.DialogResult.OK;
										this.OnCloseWindowRequired(EventArgs.Empty);
									}
								}
							}
							// The list control and its manager are disposed here once the loop has
							// ended.
							if (preferredControlForInputManager != null)
							{
								preferredControlForInputManager.Dispose();
							}
							if (preferredControlForInput != null)
							{
								preferredControlForInput.Dispose();
							}
						}
					}
				}

				// Also reached when the reference Id is unknown or maps to a null action, in which
				// case nothing was done.
				return doBreak;
			}
			finally
			{
				if (dataCarrierApplicationWindowManager != null)
				{
					dataCarrierApplicationWindowManager.Dispose();
				}
				if (dataCarrierPermissionWindowManager != null)
				{
					dataCarrierPermissionWindowManager.Dispose();
				}
				this.Cursor = savedCursor;

				if (TraceHelper.UseMethodCallTracking)
				{
					TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
				}
			} // end of log method call
		}

		/// <summary>
		/// Fetches the document for a report taken from Reports, whose RelatedObject is the
		/// ReportView stored by the SelectedNode setter. The service call is chosen by the node's
		/// level, as in that setter, and each fetched document is registered with UseReport. When
		/// no level matches, null is returned and nothing is registered.
		/// </summary>
		public override ReportDocument GetReportDocument(OneToOneRelationStruct report)
		{
			System.Windows.Forms.Cursor savedCursor = this.Cursor;
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			ReportDocument reportDocument = null;
			if (this.SelectedNode.Tag is DataCarrierView)
			{
				DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Tag;
				ReportView reporViewsAsReportView = (ReportView)report.RelatedObject;
				reportDocument = DataCarrierServiceManager.MyInstance.GetDataCarrierReportDocument(_context.Login, _context.Shift,
					_context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView, reporViewsAsReportView);
				ReportServiceManager.MyInstance.UseReport(reportDocument);
			}
			else if ((this.SelectedNode.Tag is DataCarrierApplicationView)
							&& (this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierView))
			{
				DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Tag;
				DataCarrierApplicationView applicationViewAsDataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Tag;
				ReportView reporViewsAsReportView = (ReportView)report.RelatedObject;
				reportDocument = DataCarrierServiceManager.MyInstance.GetApplicationReportDocument(_context.Login,
                    _context.Shift, _context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView,
                    applicationViewAsDataCarrierApplicationView, reporViewsAsReportView);
				ReportServiceManager.MyInstance.UseReport(reportDocument);
			}
			else if ((this.SelectedNode.Tag is DataCarrierPermissionView)
							&& (this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierApplicationView)
							&& (this.SelectedNode.Parent.Parent != null) && (this.SelectedNode.Parent.Parent.Tag is DataCarrierView))
			{
				DataCarrierView dataCarrierViewAsDataCarrierView = (DataCarrierView)this.SelectedNode.Parent.Parent.Tag;
				DataCarrierApplicationView applicationViewAsDataCarrierApplicationView = (DataCarrierApplicationView)this.SelectedNode.Parent.Tag;
				DataCarrierPermissionView permissionViewAsDataCarrierPermissionView = (DataCarrierPermissionView)this.SelectedNode.Tag;
				ReportView reporViewsAsReportView = (ReportView)report.RelatedObject;
				reportDocument = DataCarrierServiceManager.MyInstance.GetPermissionReportDocument(_context.Login, _context.Shift,
					_context.Transaction, _context.ProductOperation, dataCarrierViewAsDataCarrierView, applicationViewAsDataCarrierApplicationView,
					permissionViewAsDataCarrierPermissionView, reporViewsAsReportView);
				ReportServiceManager.MyInstance.UseReport(reportDocument);
			}
			this.Cursor = savedCursor;
			return reportDocument;
		}

		/// <summary>
		/// Resolves a hyperlink clicked inside a shown report through the service, passing only
		/// login and shift, and registers the resulting document like the other report getter.
		/// </summary>
		public override ReportDocument GetLinkedReportDocument(HyperLinkClickEventArgs e)
		{
			System.Windows.Forms.Cursor savedCursor = this.Cursor;
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			ReportDocument reportDocument = DataCarrierServiceManager.MyInstance.GetLinkedReportDocument(_context.Login,
                _context.Shift, e);
			ReportServiceManager.MyInstance.UseReport(reportDocument);
			this.Cursor = savedCursor;
			return reportDocument;
		}

		/// <summary>
		/// Reads the carrier from the requested medium, rebuilds the tree and restores the
		/// selection. Returns true on error, in which case the tree and selection are not rebuilt.
		/// </summary>
		public override bool LoadDataCarrierInformation(IWindowManager availableMediaWindowManager, DataCarrierLoadingMediumEnum medium)
		{
			Boolean isError = false;
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			_loadingMedium = DataCarrierLoadingMediumEnum.Default;

			// Only the manual medium is kept for later reloads.
			if (medium == DataCarrierLoadingMediumEnum.Manual)
			{
				_loadingMedium = DataCarrierLoadingMediumEnum.Manual;
			}

			// Retrieves the data carrier as view.
			ReadDataCarrierExView readDataCarrierAsExView =
				DataCarrierHelperClass.ReadDataCarrier(availableMediaWindowManager, medium, _context, out isError);
			// A null read result leaves no carrier, which later triggers the manual fallback when
			// the requested medium was not Manual.
			_dataCarrierView = (readDataCarrierAsExView != null) ? readDataCarrierAsExView.DataCarrier : null;
			_lastUsedMedium = medium;
			// An error message from the reader turns the load into an error even when the out flag
			// was false, and the message is shown to the operator.
			if ((readDataCarrierAsExView != null) && !String.IsNullOrWhiteSpace(readDataCarrierAsExView.ErrorMessage))
			{
				isError = true;
				Torvozo.Application.HelperClass.ShowValidationViewMessage(this, new ValidationView(false, readDataCarrierAsExView.ErrorMessage));
			}

			if (!isError)
			{
				// Constructs the new root data for the tree.
				_permissionsCount = 0;
				_rootNode = null;
				// The old selection is kept so the matching new nodes can be found by Id. Clearing
				// SelectedNode first empties the reports and the pad, and because the new nodes
				// are new objects, assigning one of them later counts as a change.
				TreeNode formerSelectedNode = this.SelectedNode;
				this.SelectedNode = null;

				// Reads the data carrier manually if no data carrier was found with another medium.
				if ((_dataCarrierView == null) && (medium != DataCarrierLoadingMediumEnum.Manual))
				{
					// The manual read replaces both the carrier and the error flag left by the
					// first read.
					readDataCarrierAsExView =
						DataCarrierHelperClass.ReadDataCarrier(availableMediaWindowManager, DataCarrierLoadingMediumEnum.Manual, _context, out isError);
					_dataCarrierView = (readDataCarrierAsExView != null) ? readDataCarrierAsExView.DataCarrier : null;
					_lastUsedMedium = DataCarrierLoadingMediumEnum.Manual;
				}

				// Generates the new data carrier tree.
				TreeNode selectedNodeToUse = null;
				TreeNode permissionNodeToUse = null;
				// With no carrier, _rootNode stays null and the root notification below reports an
				// empty tree.
				if (!isError && (_dataCarrierView != null))
				{
					// Adds for the data carrier the corresponding tree node.
					_rootNode = new TreeNode(_dataCarrierView.StringRepresentation);
					this.RootNode.Tag = _dataCarrierView;
					if (_dataCarrierView.Image != null)
					{
						if (_nodeImageList == null)
						{
							_nodeImageList = new ImageList();
						}
						// Node images are keyed by view Id in one shared list, which is created
						// the first time an image is needed.
						_nodeImageList.Images.Add(_dataCarrierView.Id, _dataCarrierView.Image);
						this.RootNode.ImageKey = _dataCarrierView.Id;
					}

					// Adds for each application the corresponding tree node.
					DataCarrierApplicationView[] applicationViewsAsArray = DataCarrierServiceManager.MyInstance.GetApplications(
                        _context.Login, _context.Shift, _context.Transaction, _context.ProductOperation, _dataCarrierView);
					if ((applicationViewsAsArray != null) && (applicationViewsAsArray.Length > 0))
					{
						foreach (DataCarrierApplicationView currentDataCarrierApplicationView in applicationViewsAsArray)
						{
							if (currentDataCarrierApplicationView != null)
							{
								// Adds for the application the corresponding tree node.
								TreeNode appNodeToUse = this.RootNode.Nodes.Add(currentDataCarrierApplicationView.StringRepresentation);
								appNodeToUse.Tag = currentDataCarrierApplicationView;
								if (currentDataCarrierApplicationView.Image != null)
								{
									if (_nodeImageList == null)
									{
										_nodeImageList = new ImageList();
									}
									_nodeImageList.Images.Add(currentDataCarrierApplicationView.Id, currentDataCarrierApplicationView.Image);
									appNodeToUse.ImageKey = currentDataCarrierApplicationView.Id;
								}
								// The first application becomes the candidate, and a later
								// application whose Id equals the former selection's replaces it.
								// For example, with applications A and B, a former selection of B
								// gives B, and no former selection gives A.
								if ((selectedNodeToUse == null) || ((formerSelectedNode != null) && (formerSelectedNode.Tag is DataCarrierApplicationView) &&
									(((DataCarrierApplicationView)formerSelectedNode.Tag).Id == currentDataCarrierApplicationView.Id)))
								{
									selectedNodeToUse = appNodeToUse;
								}

								// Adds for each permission the corresponding tree node.
								DataCarrierPermissionView[] permissionViewsAsArray =
									DataCarrierServiceManager.MyInstance.GetPermissions(_context.Login, _context.Shift,
									_context.Transaction, _context.ProductOperation, _dataCarrierView, currentDataCarrierApplicationView);
								if ((permissionViewsAsArray != null) && (permissionViewsAsArray.Length > 0))
								{
									foreach (DataCarrierPermissionView currentDataCarrierPermissionView in permissionViewsAsArray)
									{
										if (currentDataCarrierPermissionView != null)
										{
											// Adds for the permission the corresponding tree node.
											TreeNode permissionNodeToAdd = appNodeToUse.Nodes.Add(currentDataCarrierPermissionView.StringRepresentation);
											permissionNodeToAdd.Tag = currentDataCarrierPermissionView;
											if (currentDataCarrierPermissionView.Image != null)
											{
												if (_nodeImageList == null)
												{
													_nodeImageList = new ImageList();
												}
												_nodeImageList.Images.Add(currentDataCarrierPermissionView.Id, currentDataCarrierPermissionView.Image);
												permissionNodeToAdd.ImageKey = currentDataCarrierPermissionView.Id;
											}
											// Same rule for permissions across all applications:
											// the first permission in the whole tree is the
											// candidate, unless a permission matching the former
											// selection's Id appears later.
											if ((permissionNodeToUse == null) || ((formerSelectedNode != null) && (formerSelectedNode.Tag is DataCarrierPermissionView) &&
												(((DataCarrierPermissionView)formerSelectedNode.Tag).Id == currentDataCarrierPermissionView.Id)))
											{
												permissionNodeToUse = permissionNodeToAdd;
											}

											_permissionsCount++;
										}
									}
								}
							}
						}
					}
				}

				// Prepares the control and fires the event.
				this.ControlHeader = String.Empty;

				// RootNode is announced before any SelectedNode change notification.
				this.OnPropertyChanged(new PropertyChangedEventArgs("RootNode"));
				// For example, take A(p1, p2) and B(p3). With nothing selected before, the
				// candidates are A and p1, and p1 lies under A, so p1 is selected. With B selected
				// before, the candidates are B and p1, and p1 is not under B, so B is selected.
				// With p3 selected before, p3 matches by Id and is selected.
				if ((permissionNodeToUse != null) && ((permissionNodeToUse.Parent == selectedNodeToUse) ||
					((formerSelectedNode != null) && (formerSelectedNode.Tag is DataCarrierPermissionView) &&
					(((DataCarrierPermissionView)formerSelectedNode.Tag).Id == ((DataCarrierPermissionView)permissionNodeToUse.Tag).Id))))
				{
					this.SelectedNode = permissionNodeToUse;
				}
				else if (selectedNodeToUse != null)
				{
					this.SelectedNode = selectedNodeToUse;
				}
				else
				{
					this.SelectedNode = this.RootNode;
				}
				// A permission is selected only if it lies under the application node chosen above
				// or matches the former selection. Without any selection, the root node is used.
				if (this.SelectedNode == null)
				{
					this.SelectedNode = this.RootNode;
				}
			}
			this.Cursor = System.Windows.Forms.Cursors.Default;
			// True means the read failed; false also covers a load in which no carrier was found.
			return isError;
		}

		/// <summary>
		/// Rebuilds the action map and the pad for the selected node. Without a definition it
		/// returns before clearing, so the map keeps its previous content. No selection, or a node
		/// outside the three-level shape, yields no actions, and the pad is then computed from the
		/// definition with a null action list.
		/// </summary>
		private void UpdateDataCarrierViewPad()
		{
			// Checks whether there is an action pad definition.
			if (String.IsNullOrEmpty(_actionPadString))
			{
				return;
			}

			_actions.Clear();

			DataCarrierActionView[] actionViewsAsArray = null;
			if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierView))
			{
				actionViewsAsArray = DataCarrierServiceManager.MyInstance.GetDataCarrierActions(_context.Login,
                    _context.Shift, _context.Transaction, _context.ProductOperation,
                    (DataCarrierView)this.SelectedNode.Tag);
			}
			else if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierApplicationView) &&
				(this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierView))
			{
				actionViewsAsArray = DataCarrierServiceManager.MyInstance.GetApplicationActions(_context.Login, _context.Shift,
					_context.Transaction, _context.ProductOperation, (DataCarrierView)this.SelectedNode.Parent.Tag, 
                    (DataCarrierApplicationView)this.SelectedNode.Tag);
			}
			else if ((this.SelectedNode != null) && (this.SelectedNode.Tag is DataCarrierPermissionView) &&
				(this.SelectedNode.Parent != null) && (this.SelectedNode.Parent.Tag is DataCarrierApplicationView) &&
				(this.SelectedNode.Parent.Parent != null) && (this.SelectedNode.Parent.Parent.Tag is DataCarrierView))
			{
				actionViewsAsArray = DataCarrierServiceManager.MyInstance.GetPermissionActions(_context.Login, _context.Shift,
					_context.Transaction, _context.ProductOperation,
					(DataCarrierView)this.SelectedNode.Parent.Parent.Tag, (DataCarrierApplicationView)this.SelectedNode.Parent.Tag,
					(DataCarrierPermissionView)this.SelectedNode.Tag);
			}
			if ((actionViewsAsArray != null) && (actionViewsAsArray.Length > 0))
			{
				foreach (DataCarrierActionView currentDataCarrierActionView in actionViewsAsArray)
				{
					// Assigning through the indexer means a duplicate Id keeps the last action
					// instead of throwing.
					_actions[currentDataCarrierActionView.Id] = currentDataCarrierActionView;
				}
			}

			// compute the action pad
			HelperClass.ComputesActionPad(_context != null && _context.Login != null ? _context.Login.GetServicesLogin() : null,
										_actionPadString, actionViewsAsArray, DataCarrierViewPad);
			// The panel that is current right after the rebuild is remembered as the start panel.
			_actionPadStartPanel = DataCarrierViewPad.CurrentPanel;
			// Button states are refreshed only once the pad and its start panel are in place.
			HelperClass.UpdateActionPadButtonsGeneric(_context != null ? _context.Login : null, this, DataCarrierViewPad);
			this.OnPropertyChanged(new PropertyChangedEventArgs("DataCarrierViewPad"));
		}

		/// <summary>
		/// Lets code outside the class raise the secondary-window event through this manager.
		/// </summary>
		internal void ShowSecondaryWindow(SecondaryWindowEventArgs e)
		{
				this.OnSecondaryWindowRequired(e);
		}

		#endregion
	}
}
