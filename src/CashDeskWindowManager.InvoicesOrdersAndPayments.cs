/*
 * Runs the invoice, order-closing and payment steps of the cash desk window manager.
 * DoInvoiceOfTransaction goes through each invoice report that UpdatePreferences loaded. For each
 * one it finds an addressee and validates it, can export a PDF and open a mail window through
 * MailTo, and then prints or previews the report. LoadCloseOrders fills the shared lists
 * _ordersToClose and _orderPaymentsToClose, ValidateCloseOrders asks the user to confirm, and
 * StartFirstCloseOrder takes one entry per call, orders first and then payments.
 * StartPaymentProcess adds a discount operation before PaymentProcess and removes it if the
 * payment does not complete, while UpdateActionPad defers refreshes by setting
 * _refreshActionPadNeeded while a flag blocks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Helpers;
using Torvozo.Services;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Application;
using Torvozo.Internationalization;
using TorvoZo.Windows.Forms;
using System.Data;
using System.ComponentModel;
using System.Net.Mail;
using System.IO;

namespace Torvozo.CashDeskApplication
{
	internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
	{
		/// <summary>
		/// Produces the invoices once per entry in _invoiceReports. The variables attributes,
		/// addressee and cancelInvoice live outside the loop, so a value chosen for one report
		/// carries into the next. Once cancelInvoice is set, neither this report nor any later one
		/// is produced.
		/// </summary>
		private void DoInvoiceOfTransaction(TransactionView transaction, bool withMail)
		{
			this.Cursor = Cursors.WaitCursor;

			AttributeView[] attributes = null;
			string addressee = string.Empty;
			bool cancelInvoice = false;
			if (_invoiceReports != null)
			{
				if (_invoiceReports.Length > 0)
				{
					foreach (InvoiceReportView invoiceReport in _invoiceReports)
					{
						// The customer lookup only runs for reports that capture an addressee and
						// only for transactions without a B2B customer; in every other case
						// attributes and addressee keep their current values.
						if (invoiceReport.AddresseeCapture == true && string.IsNullOrEmpty(transaction.B2BCustomerId) == true)
						{
							ListAttributeTypeView list = B2CCustomerServiceManager.MyInstance.GetTransactionB2CCustomers(_currentContext.Login, _currentContext.Shift, transaction);
							if (list != null)
							{
								if (list.List != null)
								{
									if (list.List.Length > 0)
									{
										// With exactly one customer no choice is needed: its list
										// entry becomes the attribute and its Id becomes the
										// addressee.
										if (list.List.Length == 1)
										{
											attributes = new AttributeView[] { new AttributeView(string.Empty, string.Empty, list.Id, list.List[0], 0) };
											addressee = list.List[0].Id;
										}
										else
										{
											// Adress-Itemauswahl durchführen
											if (string.IsNullOrEmpty(transaction.OrderId) == true)
											{
												// Without an order the user picks one of several
												// customers in a list window. The list control
												// manager and the data control are disposed once
												// that window has returned.
												using (IListDataControlManager ldcm = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(list))
												{
													using (ControlListData ld = new ControlListData(ldcm))
													{
														InvoiceAddresseeWindowManager invoiceAddresseeWindowManager = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, transaction, invoiceReport, string.Empty, false);
														invoiceAddresseeWindowManager.ControlHeader = FindMessage(LocalizationEnum.HeaderSelection) + LocalizedText.Colon;
														invoiceAddresseeWindowManager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;

														// The wait cursor is dropped while the modal window
														// is open and restored afterwards, because the
														// invoice work continues after the choice.
														this.Cursor = Cursors.Default;
														this.OnSecondaryWindowRequired(new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(invoiceAddresseeWindowManager, ld));
														this.Cursor = Cursors.WaitCursor;

														// ldcm.Value holds the selected ListItem. If nothing
														// was selected, liv stays null, so the attribute
														// carries a null item and addressee becomes null.
														// Cancelling the window sets cancelInvoice.
														if (invoiceAddresseeWindowManager.DialogResult == DialogResult.OK)
														{
															ListItem li = (ListItem)ldcm.Value;
															ListItemView liv = null;
															if (li != null)
															{
																liv = new ListItemView(li.Id, li.Name);
															}
															attributes = new AttributeView[] { new AttributeView(string.Empty, string.Empty, list.Id, liv, 0) };
															addressee = liv != null ? liv.Id : null;
														}
														else
														{
															cancelInvoice = true;
														}
													}
												}
											}
											else // wenn die Adresse zugeordnet ist, dann bitte dort die Adresse heranziehen
											{
												// With an order attached, the order's own B2C
												// customer is used directly. If the order or its
												// customer is not found, attributes and addressee
												// keep their previous values.
												OrderView order = OrderServiceManager.MyInstance.GetOrder(_currentContext.Login, transaction.OrderId);
												if (order != null)
												{
													if (string.IsNullOrEmpty(order.B2CCustomerId) == false)
													{
														B2CCustomerView b2CCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, order.B2CCustomerId);
														if (b2CCustomer != null)
														{
															attributes = new AttributeView[] { new AttributeView(string.Empty, string.Empty, b2CCustomer.Id, b2CCustomer, 0) };
															addressee = b2CCustomer.Id;
														}
													}
												}
											}
										}
									}
								}
							}
						}

						if (cancelInvoice == false && invoiceReport.AddresseeCapture == true)
						{
							// The service checks the addressee against this report, and a null
							// result counts as valid. When the check fails, a second addressee
							// window opens preloaded with the addressee; OK replaces the
							// attributes, and any other result cancels the invoicing.
							ValidationView validationAttribute = TransactionServiceManager.MyInstance.ValidateInvoiceAttribute(_currentContext.Login, _currentContext.Shift, transaction, addressee, invoiceReport);
							if (validationAttribute != null && validationAttribute.Value == false)
							{
								InvoiceAddresseeWindowManager invoiceAddresseeWindowManager = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, transaction, invoiceReport, addressee, true);
								this.OnSecondaryWindowRequired(new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(invoiceAddresseeWindowManager, null));
								if (invoiceAddresseeWindowManager.DialogResult == System.Windows.Forms.DialogResult.OK)
								{
									attributes = invoiceAddresseeWindowManager.Attributes;
								}
								else
								{
									cancelInvoice = true;
								}
							}
						}

						if (cancelInvoice == false)
						{
							// für email, muss das Report als Pdf generiert werden und gesichert werden
							if (withMail == true)
							{
								// For mail, the report is rendered separately from the print step
								// below. It is exported as a PDF into the common application data
								// folder before the mail window opens.
								ReportDocument reportDocument = TransactionServiceManager.MyInstance.GetInvoiceReport(_currentContext.Login, _currentContext.Shift, transaction, attributes, invoiceReport);
								if (reportDocument != null)
								{
									this.Cursor = Cursors.Default;
									// Namensgebung für das Dokument
									string fileName = string.Empty;
									// The file name is the part after the last '#' of the order id
									// when that id contains "##". For example, "A##B#17" gives
									// "17.pdf". In every other case a new GUID becomes the name.
									if (!string.IsNullOrEmpty(transaction.OrderId) && transaction.OrderId.Contains("##"))
									{
										fileName = transaction.OrderId.Substring(transaction.OrderId.LastIndexOf('#') + 1);
									}
									else
									{
										fileName = Guid.NewGuid().ToString();
									}
									fileName += ".pdf";
									string attachmentPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), fileName);
									reportDocument.ExportToDisk(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat, attachmentPath);

									// Email-Configuration holen
									EMailConfigurationView configuration = EMailServiceManager.MyInstance.GetEMailConfiguration();
									// Without a mail configuration the PDF is still written, but
									// no mail window appears.
									if (configuration != null)
									{
										MailTo(transaction, configuration, attachmentPath);
									}

									// Aufräumen
									reportDocument.SetDataSource((DataSet)null);
									// The data source is detached and the document closed before
									// the print branch below renders the report again.
									reportDocument.Close();
								}
							}

							// With no printer installed only a warning is shown and the report is
							// neither printed nor previewed; the mail step above has already run
							// by then.
							if (System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count == 0)
							{
								StandardMessageBoxEventArgs messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.ErrorPrinter), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.OK, StandardMessageBoxIcon.Warning, string.Empty);
								PresentationLayerHelper.ShowStandardMessageBox(this, messageBoxEventArgs);
							}
							else
							{
								if (invoiceReport != null)
								{
									// InStadium and InPeripheral modes print through the service
									// and show its validation result. Any other mode opens a
									// preview window with the report and its copy count.
									if (invoiceReport.ProductionMode == InvoiceProductionModeEnum.InStadium || invoiceReport.ProductionMode == InvoiceProductionModeEnum.InPeripheral)
									{
										ValidationView validationView = TransactionServiceManager.MyInstance.PrintInvoiceReport(_currentContext.Login, _currentContext.Shift, transaction, attributes, invoiceReport);
										Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
									}
									else
									{
										ReportDocument reportDocument = TransactionServiceManager.MyInstance.GetInvoiceReport(_currentContext.Login, _currentContext.Shift, transaction, attributes, invoiceReport);
										if (reportDocument != null)
										{
											this.Cursor = Cursors.Default;
											HelperClass.ShowInvoiceWindow(this, reportDocument, invoiceReport.CopiesQuantity);
											reportDocument.SetDataSource((DataSet)null);
											reportDocument.Close();
										}
									}
								}
								else
								{
									ReportDocument reportDocument = TransactionServiceManager.MyInstance.GetInvoiceReport(_currentContext.Login, _currentContext.Shift, transaction, attributes, invoiceReport);
									if (reportDocument != null)
									{
										this.Cursor = Cursors.Default;
										HelperClass.ShowInvoiceWindow(this, reportDocument, invoiceReport.CopiesQuantity);
										reportDocument.SetDataSource((DataSet)null);
										reportDocument.Close();
									}
								}
							}
						}
					}
				}
			}

			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// Fills and shows a mail window for the exported file. Recipient and body come from the
		/// customer's mail data only when the transaction has exactly one B2C customer; otherwise
		/// no recipient is added and the body stays empty.
		/// </summary>
		private void MailTo(TransactionView transaction, EMailConfigurationView eMailConfiguration, string attachmentName)
		{
			EMailView customerMail = null;
			ListAttributeTypeView list = B2CCustomerServiceManager.MyInstance.GetTransactionB2CCustomers(_currentContext.Login, _currentContext.Shift, transaction);
			if (list != null && list.List != null && list.List.Length == 1)
			{
				customerMail = B2CCustomerServiceManager.MyInstance.GetB2CMail(_currentContext.Login, list.List[0].Id);
			}

			if (eMailConfiguration != null)
			{
				EMailWindowManager emailWindowManager = new EMailWindowManager();

				// einstellen der SmtpClient - Parameter
				if (string.IsNullOrEmpty(eMailConfiguration.SMTPServerAddress) == false)
				{
					emailWindowManager.EMail.SmtpClient.Host = eMailConfiguration.SMTPServerAddress;

					// A port of zero selects the SmtpClient constructor without a port, which
					// leaves the port to the client's default.
					if (eMailConfiguration.SMTPPortNumber == 0)
					{
						emailWindowManager.EMail.SmtpClient = new SmtpClient(eMailConfiguration.SMTPServerAddress);
					}
					else
					{
						emailWindowManager.EMail.SmtpClient = new SmtpClient(eMailConfiguration.SMTPServerAddress, eMailConfiguration.SMTPPortNumber);
					}
				}

				// An empty login uses the network credentials of the current Windows user;
				// otherwise the configured login and password are sent.
				if (string.IsNullOrEmpty(eMailConfiguration.Login) == true)
				{
					emailWindowManager.EMail.SmtpClient.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
				}
				else
				{
					emailWindowManager.EMail.SmtpClient.Credentials = new System.Net.NetworkCredential(eMailConfiguration.Login, eMailConfiguration.Password);
				}

				emailWindowManager.EMail.SmtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
				emailWindowManager.EMail.SmtpClient.EnableSsl = eMailConfiguration.UseSSLEncryption;

				// einstellen der Mail - Parameter
				emailWindowManager.EMail.AddressFromEnabled = String.IsNullOrEmpty(eMailConfiguration.ShipperAddress);
				// Assigning a malformed sender address throws FormatException. The sender field is
				// then made editable so the user can type one.
				try
				{
					emailWindowManager.EMail.AddressFrom = eMailConfiguration.ShipperAddress;
				}
				catch (System.FormatException)
				{
					emailWindowManager.EMail.AddressFromEnabled = true;
				}

				emailWindowManager.EMail.AddressesToEnabled = true;
				// The customer's address is only added when it is present. A malformed address is
				// caught, so the window still opens.
				if (customerMail != null && !String.IsNullOrEmpty(customerMail.Email))
				{
					try
					{
						emailWindowManager.EMail.AddAddressTo(customerMail.Email);
					}
					catch (System.FormatException)
					{
						emailWindowManager.EMail.AddressesToEnabled = true;
					}
				}

				// The subject is the localized text followed by today's date in long date format.
				emailWindowManager.EMail.Subject = FindMessage(LocalizationEnum.SubjectForQuote) + " " + DateTime.Today.ToLongDateString();
				emailWindowManager.EMail.AddressesCCVisible = true;
				emailWindowManager.EMail.AddressesBCCVisible = true;
				emailWindowManager.EMail.AttachmentsVisible = true;
				emailWindowManager.EMail.AddAttachment(attachmentName);
				if (customerMail != null)
				{
					emailWindowManager.EMail.Body = customerMail.Body;
				}
				else
				{
					emailWindowManager.EMail.Body = string.Empty;
				}

				// SecondaryWindow anzeigen
				emailWindowManager.UseTouchScreenExtension = this.UseTouchScreenExtension;
				ShowSecondaryWindow(new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(emailWindowManager, null));
			}
		}

		/// <summary>
		/// Turns each reference id of the action into an order or, failing that, an order payment,
		/// and resets the close-order state. Ids equal to "$NONE$" are skipped, and ids that match
		/// neither are dropped.
		/// </summary>
		private void LoadCloseOrders(ActionInfoView actionInfo)
		{
			// falls keine "related", dann kann man gleich gehen
			if (actionInfo.ReferenceIds == null || actionInfo.ReferenceIds.Length == 0)
			{
				// Returning here leaves _ordersToClose and _orderPaymentsToClose exactly as they
				// were.
				return;
			}

			// Wartecursor aufmachen, nach Ende der Funktion wird Defaultcursor genommen
			this.Cursor = Cursors.WaitCursor;

			if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
			{
				// Tool starten
				_ordersIndex = 0;
				_ordersQuantity = 0;
				_ordersToClose = new List<OrderView>();
				_orderPaymentsToClose = new List<OrderPaymentView>();

				// GetOrder is tried first, so an id that resolves as an order is never looked up
				// as a payment. Only orders raise _ordersQuantity: ids {order, payment, "$NONE$"}
				// give _ordersQuantity 1, one order and one payment.
				for (int i = 0; i < actionInfo.ReferenceIds.Length; i++)
				{
					if (actionInfo.ReferenceIds[i] != "$NONE$")
					{
						OrderView orderView = OrderServiceManager.MyInstance.GetOrder(_currentContext.Login, actionInfo.ReferenceIds[i]);
						if (orderView != null)
						{
							_ordersQuantity += 1;
							_ordersToClose.Add(orderView);
						}
						else
						{
							OrderPaymentView orderPaymentView = OrderServiceManager.MyInstance.GetOrderPayment(_currentContext.Login, actionInfo.ReferenceIds[i]);
							if (orderPaymentView != null)
							{
								_orderPaymentsToClose.Add(orderPaymentView);
							}
						}
					}
				}

				// An empty list is stored as null, which the other close-order methods treat as
				// nothing to close.
				if (_ordersToClose.Count == 0)
				{
					_ordersToClose = null;
				}
				if (_orderPaymentsToClose.Count == 0)
				{
					_orderPaymentsToClose = null;
				}
			}

			// Defaultcursor wieder aktivieren
			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// Asks the user to confirm closing the loaded orders, or the payments if no orders are
		/// loaded. The prompt text depends on the count and on whether the first order's Id
		/// contains "Quote". Yes sets _closingOrders to true. After a No on orders, the order list
		/// is cleared and the method calls itself, so the user is then asked about the payments.
		/// </summary>
		private bool ValidateCloseOrders()
		{
			this.Cursor = Cursors.WaitCursor;
			bool orderClosing = _ordersToClose != null && _ordersToClose.Count > 0;
			// Payments are only considered when no orders are pending, so at most one of the two
			// flags is true.
			bool orderPaymentClosing = orderClosing == false && _orderPaymentsToClose != null && _orderPaymentsToClose.Count > 0;

			StandardMessageBoxEventArgs messageBoxEventArgs = null;
			ValidationView validationView = null;
			if (orderClosing == true)
			{
				if (_ordersToClose.Count == 1)
				{
					if (_ordersToClose[0].Id.Contains("Quote"))
					{
						messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.QuoteClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
					}
					else
					{
						messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.OrderClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
					}
				}
				else
				{
					if (_ordersToClose[0].Id.Contains("Quote"))
					{
						messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.QuotesClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
					}
					else
					{
						messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.OrdersClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
					}
				}
			}
			else if (orderPaymentClosing == true)
			{
				if (_orderPaymentsToClose.Count == 1)
				{
					messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.OrderPaymentClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
				}
				else
				{
					messageBoxEventArgs = new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.OrderPaymentsClose), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.YesNoCancel, StandardMessageBoxIcon.Question, string.Empty);
				}
			}

			this.Cursor = Cursors.Default;

			Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
			if (validationView == null || validationView.Value == true)
			{
				if (messageBoxEventArgs != null)
				{
					this.OnStandardMessageBoxRequired(messageBoxEventArgs);
					// Only an explicit Yes confirms; No and Cancel both fall through to the
					// clearing code below.
					if (messageBoxEventArgs.Result == StandardMessageBoxButtons.Yes)
					{
						_closingOrders = true;
						return _closingOrders;
					}
				}
			}

			// Declined orders: the counters are reset and the orders dropped before the recursive
			// call. That call sees orderClosing false, so pending payments get their own prompt,
			// and the recursion ends because the order list is now null.
			if (orderClosing == true)
			{
				_ordersIndex = 0;
				_ordersQuantity = 0;
				_ordersToClose = null;
				_closingOrders = ValidateCloseOrders();
				return _closingOrders;
			}
			else if (orderPaymentClosing == true)
			{
				// Declined payments are discarded and closing stops.
				_orderPaymentsToClose = null;
				_closingOrders = false;
				return _closingOrders;
			}
			else
			{
				_closingOrders = false;
				return _closingOrders;
			}
		}

		/// <summary>
		/// Moves the close process on by one item: the first pending order or, once the orders are
		/// used up, the first pending payment. Each call removes the head of its list and makes it
		/// current through SetCurrent. When SetCurrent fails, the method calls itself to move to
		/// the next item, until both lists are empty.
		/// </summary>
		private void StartFirstCloseOrder()
		{
			// Hier wird noch einmal geprüft, da durch interaktive Ausführung (Storno, eine Order gesplittet) sich die Anzahl der Orders eventuell geändert wurde
			_closingOrders = (_ordersToClose != null && _ordersToClose.Count > 0) || (_orderPaymentsToClose != null && _orderPaymentsToClose.Count > 0);

			// The action pad is refreshed right after _closingOrders is recomputed, so the pad
			// shows whether closing goes on.
			UpdateActionPad();
			_endOrderTransactionLabel = null;

			if (_ordersToClose != null && _ordersToClose.Count > 0)
			{
				SetLastSelectedId(new ActionInfoView(_ordersToClose[0].Id, _ordersToClose[0].StringRepresentation, ActionPadActionEnum.Finish), _ordersToClose[0].Id);

				// _ordersIndex counts the items started and is compared with _ordersQuantity in
				// the payment branch.
				_ordersIndex++;
				OrderView orderView = OrderServiceManager.MyInstance.GetOrder(_currentContext.Login, _ordersToClose[0].Id);
				bool result = false;
				if (orderView != null)
				{
					result = SetCurrent(orderView, false);
					if (result == true)
					{
						// After a successful SetCurrent the order is read again and its id
						// recorded in _closedOrderIdsToProduceLettersAndLabels, which is created
						// on first use.
						_currentIssuingOrder = OrderServiceManager.MyInstance.GetOrder(_currentContext.Login, orderView.Id);
						if (_closedOrderIdsToProduceLettersAndLabels == null)
						{
							_closedOrderIdsToProduceLettersAndLabels = new List<string>();
						}
						if (_currentIssuingOrder != null)
						{
							_closedOrderIdsToProduceLettersAndLabels.Add(_currentIssuingOrder.Id);
						}
					}
				}

				if (_ordersToClose != null)
				{
					_ordersToClose.RemoveAt(0);
					// When the last order is taken and payments remain,
					// _callValidateCloseOrderPayments makes the next call ask for confirmation
					// before any payment is closed.
					if (_ordersToClose.Count == 0)
					{
						_ordersToClose = null;
						if (_orderPaymentsToClose != null && _orderPaymentsToClose.Count > 0)
						{
							_callValidateCloseOrderPayments = true;
						}
					}
				}

				if (result == false)
				{
					// rekursiver Aufruf, wenn updatecurrent fehlschlägt
					StartFirstCloseOrder();
				}
			}
			else if (_orderPaymentsToClose != null && _orderPaymentsToClose.Count > 0)
			{
				// Once the orders are done, the counters switch to the payments. For example, with
				// 2 orders finished (_ordersIndex 2, _ordersQuantity 2) and 3 payments left,
				// _ordersQuantity becomes 3 and _ordersIndex 0.
				if (_ordersIndex >= _ordersQuantity)
				{
					_ordersQuantity = _orderPaymentsToClose.Count;
					_ordersIndex = 0;
				}

				// The flag is cleared before validating so the restart does not ask again. On Yes
				// the process starts over. Otherwise ValidateCloseOrders has already dropped the
				// payments, and only the pad is refreshed.
				if (_callValidateCloseOrderPayments == true)
				{
					_callValidateCloseOrderPayments = false;
					bool result = ValidateCloseOrders();
					if (result == true)
					{
						// starte vorgang neu
						StartFirstCloseOrder();
						return;
					}

					// ansonsten updateActionPad und somit Operationen löschen oder Datum aktualisieren, da durch das Löschen der Bestellungen bzw. Zahlungen
					// die Anzahl der Transaktionen sich geändert haben kann
					UpdateActionPad();
					return;
				}

				SetLastSelectedId(new ActionInfoView(_orderPaymentsToClose[0].Id, _orderPaymentsToClose[0].StringRepresentation, ActionPadActionEnum.Finish), _orderPaymentsToClose[0].Id);

				_ordersIndex++;

				OrderPaymentView orderPaymentView = OrderServiceManager.MyInstance.GetOrderPayment(_currentContext.Login, _orderPaymentsToClose[0].Id);
				bool result2 = false;
				if (orderPaymentView != null)
				{
					result2 = SetCurrent(orderPaymentView);
				}

				// The payment is removed whether or not SetCurrent succeeded; on failure the
				// recursive call moves on to the next one.
				_orderPaymentsToClose.RemoveAt(0);
				if (_orderPaymentsToClose.Count == 0)
				{
					_orderPaymentsToClose = null;
				}

				if (result2 == false)
				{
					// rekursiver Aufruf, wenn updatecurrent fehlschlägt
					StartFirstCloseOrder();
				}
			}
		}

		/// <summary>
		/// Reloads preferred data into the context. Quantity, date, customers, price category,
		/// product and data-carrier mode are only reloaded when the transaction end is shown or no
		/// operations are displayed, so an open transaction keeps its values. The pads are always
		/// reloaded.
		/// </summary>
		private void UpdatePreferences()
		{
			if (_showTransactionEnd == true || _operationsToDisplay.Count == 0)
			{
				UpdateContextWithPreferredData(CashDeskWindowManager.PreferredDataEnum.Quantity | CashDeskWindowManager.PreferredDataEnum.Date | CashDeskWindowManager.PreferredDataEnum.B2CCustomer | CashDeskWindowManager.PreferredDataEnum.B2BCustomer | CashDeskWindowManager.PreferredDataEnum.PriceCategory | CashDeskWindowManager.PreferredDataEnum.Product | CashDeskWindowManager.PreferredDataEnum.DataCarrierMode);
			}

			UpdateContextWithPreferredData(CashDeskWindowManager.PreferredDataEnum.CashDeskPad | CashDeskWindowManager.PreferredDataEnum.FavoriteCustomPad);

			// Invoice
			_invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
			_invoiceOnDemand = false;

			ShiftPreferenceView shiftPreference = ShiftServiceManager.MyInstance.GetShiftPreference(_currentContext.Login, _currentContext.Shift);
			// A missing shift preference turns off the turnover display.
			_displayShiftTurnover = shiftPreference != null && shiftPreference.DisplayTurnover;

			OnPropertyChanged(new PropertyChangedEventArgs("InformationDataTopRight"));
		}

		/// <summary>
		/// The date is refreshed first, so the validity dates and prices of the current operations
		/// are recomputed against the new day before the pad updates.
		/// </summary>
		public override void DoDayChange()
		{
			UpdateContextWithPreferredData(CashDeskWindowManager.PreferredDataEnum.Date);
			UpdateCurrentOperationValidityDates();
			UpdateCurrentOperationPrices();
			UpdateActionPad();
		}

		/// <summary>
		/// A discount operation is only added when the Discount transaction right allows it, and a
		/// null validation counts as allowed. If the payment fails and the discount was added, the
		/// discount is deleted again by its Id.
		/// </summary>
		private void StartPaymentProcess(ActionInfoView actionInfo)
		{
			ValidationView validationView = TransactionServiceManager.MyInstance.GetTransactionRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, TransactionFunctionEnum.Discount);
			ProductOperationView productOperationView = null;
			bool addPoRes = false;
			if (validationView == null || validationView.Value == true)
			{
				productOperationView = TransactionServiceManager.MyInstance.GetTransactionDiscountProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
				if (productOperationView != null)
				{
					addPoRes = AddProductOperation(productOperationView, false, true);
				}
			}

			if (PaymentProcess(actionInfo) == false)
			{
				if (productOperationView != null)
				{
					if (addPoRes == true)
					{
						DeleteOperation(productOperationView.Id);
					}
				}
			}
		}

		/// <summary>
		/// Shows the payment window and returns true only when it ends with OK. In that case the
		/// transaction is ended and the action pad refreshed.
		/// </summary>
		private bool PaymentProcess(ActionInfoView actionInfo)
		{
			bool result = false;
			bool mandatoryRes = false;

			ClearTransaction();
			// For a B2B transaction, any non-null array of mandatory payment operations sets
			// mandatoryRes, even an empty one. That skips the payment-type lookup but still routes
			// secondary windows.
			if (_currentContext.Transaction != null && string.IsNullOrEmpty(_currentContext.Transaction.B2BCustomerId) == false)
			{
				PaymentOperationView[] mandatoryArranging = PaymentOperationServiceManager.MyInstance.GetMandatoryPaymentOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
				if (mandatoryArranging != null)
				{
					mandatoryRes = true;
				}
			}

			using (PaymentsWindowManager paymentsWindowManager = new PaymentsWindowManager())
			{
				PaymentTypeView paymentType = null;

				if (actionInfo.Action == ActionPadActionEnum.Cash || actionInfo.Action == ActionPadActionEnum.Invoice || actionInfo.Action == ActionPadActionEnum.CreditCard || mandatoryRes == true)
				{
					if (mandatoryRes == false)
					{
						string indexParameter = null;
						// The first reference id is passed to the payment-type lookup and stays
						// null when there is none.
						if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
						{
							indexParameter = actionInfo.ReferenceIds[0];
						}
						if (actionInfo.Action == ActionPadActionEnum.Cash)
						{
							paymentType = PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, indexParameter);
						}
						else if (actionInfo.Action == ActionPadActionEnum.Invoice)
						{
							paymentType = PaymentOperationServiceManager.MyInstance.GetPaymentTypeForCash(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, indexParameter);
						}
						else if (actionInfo.Action == ActionPadActionEnum.CreditCard)
						{
							paymentType = PaymentOperationServiceManager.MyInstance.GetPaymentTypeForCreditCard(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, indexParameter);
						}
					}

					// The handlers and the CashDeskWindowManager link are only attached around
					// InitializePaymentManagerFromContext and detached right after, so they only
					// apply while the payment manager initializes.
					paymentsWindowManager.SecondaryWindowRequired += new SecondaryWindowEventHandler(PaymentWindowManager_SecondaryWindowRequired);
				}

				if (actionInfo.Action == ActionPadActionEnum.Cash || actionInfo.Action == ActionPadActionEnum.Invoice || actionInfo.Action == ActionPadActionEnum.CreditCard)
				{
					paymentsWindowManager.StandardMessageBoxRequired += PaymentWindowManager_StandardMessageBoxRequired;
					paymentsWindowManager.CashDeskWindowManager = this;
				}

				// Attribute für die Zahlung laden
				paymentsWindowManager.InitializePaymentManagerFromContext(_currentContext, paymentType);

				if (actionInfo.Action == ActionPadActionEnum.Cash || actionInfo.Action == ActionPadActionEnum.Invoice || actionInfo.Action == ActionPadActionEnum.CreditCard)
				{
					paymentsWindowManager.StandardMessageBoxRequired -= PaymentWindowManager_StandardMessageBoxRequired;
					paymentsWindowManager.CashDeskWindowManager = null;
				}

				if (actionInfo.Action == ActionPadActionEnum.Cash || actionInfo.Action == ActionPadActionEnum.Invoice || actionInfo.Action == ActionPadActionEnum.CreditCard || mandatoryRes == true)
				{
					paymentsWindowManager.SecondaryWindowRequired -= new SecondaryWindowEventHandler(PaymentWindowManager_SecondaryWindowRequired);
				}

				// ShowTheWindow true means another payment step needs the window. Otherwise the
				// window is not shown, and any result except Cancel becomes OK.
				if (paymentsWindowManager.ShowTheWindow() == true)
				{
					// hier wird nur ein Fenster angezeigt, wenn man noch eine Zahlung durchführen muss, dann kommt ein Zusatzfenster  
					OnSecondaryWindowRequired(new TorvoZo.Windows.Forms.SecondaryWindowEventArgs(paymentsWindowManager, null));
				}
				else
				{
					// hier wird normalerweise unterschieden zwischen DialogResult.OK und DialogResult.Cancel
					// aus Kompatibilitätsgründen wird DialogResult.OK gesetzt, sofern nicht abgebrochen wurde
					if (paymentsWindowManager.DialogResult != DialogResult.Cancel)
					{
						paymentsWindowManager.DialogResult = DialogResult.OK;
					}
				}

				if (paymentsWindowManager.DialogResult == DialogResult.OK)
				{
					EndTransaction();
					UpdateActionPad();
					result = true;
				}
				else
				{
					result = false;
					// When a transaction with mandatory payments is not paid, the displayed
					// operations are refreshed from the transaction.
					if (mandatoryRes == true)
					{
						UpdateOperationsToShowWithTransactionData();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// With default values, the middle-left and bottom texts come from the login mode and the
		/// shift; otherwise the given strings are used. In adjustment mode the accounting date is
		/// shown as a short date at midnight and in full otherwise, followed by " - " and the shift
		/// text.
		/// </summary>
		private void UpdateInformationData(bool useDefaultValues, string newData2ndLine, string newData3rdLine)
		{
			if (useDefaultValues == true)
			{
				if (_currentContext.Login.LoginMode == LoginModeEnum.Adjustment)
				{
					_informationDataMiddleLeft = FindMessage(LocalizationEnum.ShiftAdjustment);
					if (_currentContext.Shift.AccountingDate.TimeOfDay == TimeSpan.Zero)
					{
						_informationDataBottom = _currentContext.Shift.AccountingDate.ToShortDateString();
					}
					else
					{
						_informationDataBottom = _currentContext.Shift.AccountingDate.ToString();
					}
					_informationDataBottom = _informationDataBottom + " - " + _currentContext.Shift.StringRepresentation;
				}
				else
				{
					_informationDataMiddleLeft = string.Empty;
					_informationDataBottom = _currentContext.Shift.StringRepresentation;
				}
			}
			else
			{
				_informationDataMiddleLeft = newData2ndLine;
				_informationDataBottom = newData3rdLine;
			}
			this.OnPropertyChanged(new PropertyChangedEventArgs("InformationDataMiddleLeft"));
			this.OnPropertyChanged(new PropertyChangedEventArgs("InformationDataBottom"));
		}

		/// <summary>
		/// A property change is only raised when the value actually differs.
		/// </summary>
		internal void UpdateUnsecuredDataCarrier(string value)
		{
			if (value != _informationDataMiddleRight)
			{
				_informationDataMiddleRight = value;
				this.OnPropertyChanged(new PropertyChangedEventArgs("InformationDataMiddleRight"));
			}
		}

		/// <summary>
		/// The refresh is deferred while the constructor or an action button click is pending, or
		/// while the pad is disabled. _refreshActionPadNeeded records the missed refresh and is
		/// cleared after a real one.
		/// </summary>
		private void UpdateActionPad()
		{
			if (_waitRefreshFromConstructor == true || _waitActionPadRefreshFromActionButtonClick == true || CashDeskPad.Enabled == false)
			{
				_refreshActionPadNeeded = true;
				return;
			}

			HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, CashDeskPad);

			// alles wurde aktuallisiert, somit kein weiteres UpdateActionPad notwendig
			_refreshActionPadNeeded = false;
		}
	}
}
