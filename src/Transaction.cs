using System;
using System.ComponentModel;
using TorvoZo.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Transaction is an object pad dedicated to transactions. It can be created from an existing transaction (by passing a <see cref="TransactionView">view</see>) or it can be loaded. 
	/// </summary>
	internal class Transaction : StorableObject, INotifyPropertyChanged
	{
		#region Internal members

		/// <summary>
		/// Static, so it is shared by every Transaction and window manager;
		/// TransactionObjectPadWindowManager.LastUpdatedObjectId reads and writes it here.
		/// </summary>
		private static string _lastSavedObjectIdToSelect;
		internal static string LastSavedObjectIdToSelect
		{
			get { return _lastSavedObjectIdToSelect; }
			set { _lastSavedObjectIdToSelect = value; }
		}

		#endregion

		#region Private members

		/// <summary>
		/// The login.
		/// </summary>
		private readonly Torvozo.Services.LoginView _login;

		/// <summary>
		/// The window manager who triggers the creation of this instance.
		/// </summary>
		private readonly IWindowManager _windowManagerOwner;

		/// <summary>
		/// The transaction view.
		/// </summary>
		private TransactionView _transactionView;

		#endregion

		#region Public constructors

		/// <summary>
		/// Object initialization
		/// </summary>
		/// <param name="windowManagerOwner">The window manager who triggers the creation of this instance</param>
		/// <param name="login">The authenticated login</param>
		/// <param name="transactionView">The TransactionView of the transaction to load</param>
		public Transaction(IWindowManager windowManagerOwner, Torvozo.Services.LoginView login, TransactionView transactionView)
		{
			_login = login;
			_windowManagerOwner = windowManagerOwner;
			// A null view is replaced by an empty one, so Id and the property getters never
			// dereference null.
			_transactionView = transactionView ?? new TransactionView();
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Identifier
		/// </summary>
		public string Id
		{
			get { return _transactionView.Id; }
		}

		/// <summary>
		/// Gets or sets the transaction number
		/// </summary >
		public string TransactionNumber
		{
			get
			{
				return _transactionView.TransactionNumber;
			}
			set
			{
				// The change event, and with it the save-required signal, is raised only when the
				// value really differs. The same rule applies to every setter below.
				if (value != TransactionNumber)
				{
					_transactionView.TransactionNumber = value;
					OnPropertyChanged(new PropertyChangedEventArgs("TransactionNumber"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the transaction date
		/// </summary >
		public DateTime TransactionDate
		{
			get
			{
				return _transactionView.TransactionDate;
			}
			set
			{
				if (value != TransactionDate)
				{
					_transactionView.TransactionDate = value;
					OnPropertyChanged(new PropertyChangedEventArgs("TransactionDate"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the amount
		/// </summary >
		public decimal Amount
		{
			get
			{
				return _transactionView.Amount;
			}
			set
			{
				if (value != Amount)
				{
					_transactionView.Amount = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Amount"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the sale profile id
		/// </summary >
		public string SaleProfileId
		{
			get
			{
				return _transactionView.SaleProfileId;
			}
			set
			{
				if (value != SaleProfileId)
				{
					_transactionView.SaleProfileId = value;
					OnPropertyChanged(new PropertyChangedEventArgs("SaleProfileId"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the cashdesk id
		/// </summary >
		public string CashDeskId
		{
			get
			{
				return _transactionView.CashDeskId;
			}
			set
			{
				if (value != CashDeskId)
				{
					_transactionView.CashDeskId = value;
					OnPropertyChanged(new PropertyChangedEventArgs("CashDeskId"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the user id of the operator
		/// </summary >
		public string UserId
		{
			get
			{
				return _transactionView.UserId;
			}
			set
			{
				if (value != UserId)
				{
					_transactionView.UserId = value;
					OnPropertyChanged(new PropertyChangedEventArgs("UserId"));
				}	
			}
		}

		#endregion

		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Every real property change also marks the object as needing a save, even when nobody
		/// subscribes to PropertyChanged.
		/// </summary>
		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, e);
			}

			OnSaveRequired(EventArgs.Empty);
		}

		#endregion

		#region Overrides of StorableObject

	    public override object UniqueId
	    {
	        get
	        {
	            return Id;
	        }
	    }


		public override void Retrieve()
		{
            // Replaces the whole view with a fresh full view looked up by the current Id. No
            // PropertyChanged is raised for the reloaded values.
            _transactionView = (TransactionView) TransactionServiceManager.MyInstance.GetFullView(_login, Id);
            // If the service finds nothing, an empty view is used, and the Id known before the
            // reload is lost.
            if (_transactionView == null)
            {
                _transactionView = new TransactionView();
            }
		}

		/// <summary>
		/// Method to retrieve the string representation.
		/// </summary>
		/// <returns>A string containing the string representation of this object.</returns>
		public override string ToString()
		{
			return _transactionView.StringRepresentation;
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Copies the current values into a new, independent view. A null input gives null.
		/// </summary>
		internal static TransactionView TransactionToTransactionView(Transaction transaction)
		{
			if (transaction == null)
			{
				return null;
			}
			var transactionView = new TransactionView
			{
				Id = transaction.Id,
				StringRepresentation = transaction.ToString(),
				TransactionNumber = transaction.TransactionNumber,
				TransactionDate = transaction.TransactionDate,
				Amount = transaction.Amount,
				SaleProfileId = transaction.SaleProfileId,
				CashDeskId = transaction.CashDeskId,
				UserId = transaction.UserId
			};
			return transactionView;
		}

		/// <summary>
		/// Static method to translate a <see cref="TransactionView"/> in a <see cref="ShortView"/>.
		/// </summary>
		/// <param name="transaction">The <see cref="TransactionView"/> to translate</param>
		/// <returns>The corresponding <see cref="ShortView"/></returns>
		internal static ShortView TransactionViewToShortView(TransactionView transaction)
		{
			if (transaction == null)
			{
				return null;
			}
			// ShortName and StringRepresentation both take the same text from the view's ToString.
			var shortView = new ShortView
			{
				Id = transaction.Id,
				ShortName = transaction.ToString(),
				StringRepresentation = transaction.ToString()
			};
			return shortView;
		}

		/// <summary>
		/// Static method to translate a <see cref="Transaction"/> in a <see cref="ShortView"/>.
		/// </summary>
		/// <param name="transaction">The <see cref="Transaction"/> to translate</param>
		/// <returns>The corresponding <see cref="ShortView"/></returns>
		internal static ShortView TransactionToShortView(Transaction transaction)
		{
			if (transaction == null)
			{
				return null;
			}
			var shortView = new ShortView
			{
				Id = transaction.Id,
				ShortName = transaction.ToString(),
				StringRepresentation = transaction.ToString()
			};
			return shortView;
		}


		#endregion

	}
}
