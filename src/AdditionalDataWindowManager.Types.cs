using System;
using System.Security.Permissions;

using DevExpress.Utils;

using Torvozo.CashDeskServices;
using Torvozo.Exceptions;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using Torvozo.CashDeskPresentationLayer;

using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Class to show DialogBox for VariableUnitPrice
    /// </summary>
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Types

		/// <summary>
		/// Enum for CurrentControlContext
		/// </summary>
		private enum CurrentControlContext
		{
			/// <summary>
			/// The values are implicit and count up from 0 in declaration order, so inserting a
			/// member in the middle shifts the number of every member after it. That only matters
			/// where these numbers are stored or compared as integers.
			/// </summary>
			None, TransactionAttribute, MainManualCancellation, VariableNumeric, MainMedium, 
			PackageProducts, AdditionalProducts, SaleAttributes, AdditionalManualCancellation, 
			AdditionalMedium, Attributes
		}

		/// <summary>
		/// Enum for LocalizationEnum
		/// </summary>
		private enum LocalizationEnum
		{
			/// <summary>
			/// WindowTitleAdditionalProduct
			/// </summary>
			WindowTitleAdditionalProduct = 0,
			/// <summary>
			/// DefinitionTextAdditionalProduct
			/// </summary>
			DefinitionTextAdditionalProduct = 1,
			/// <summary>
			/// WindowTitleVariableUnitPrice
			/// </summary>
			WindowTitleVariableUnitPrice = 2,
			/// <summary>
			/// DefinitionTextVariableUnitPrice
			/// </summary>
			DefinitionTextVariableUnitPrice = 3,

			/// <summary>
			/// WindowTitleManualCancellationAttribute
			/// </summary>
			WindowTitleManualCancellationAttribute = 4,
			/// <summary>
			/// DefinitionTextManualCancellationAttribute
			/// </summary>
			DefinitionTextManualCancellationAttribute = 5,
			/// <summary>
			/// WindowTitleAttributeTransaction
			/// </summary>
			WindowTitleAttributeTransaction = 6,
			/// <summary>
			/// DefinitionTextAttributeTransaction
			/// </summary>
			DefinitionTextAttributeTransaction = 7,
			/// <summary>
			/// WindowTitleAttributeProduct
			/// </summary>
			WindowTitleAttributeProduct = 8,
			/// <summary>
			/// DefinitionTextAttributeProduct
			/// </summary>
			DefinitionTextAttributeProduct = 9,
			/// <summary>
			/// WindowTitleAttributePayment
			/// </summary>
			WindowTitleAttributePayment = 10,
			/// <summary>
			/// DefinitionTextAttributePayment
			/// </summary>
			DefinitionTextAttributePayment = 11,
			/// <summary>
			/// WindowTitleAttributeB2BCustomer
			/// </summary>
			WindowTitleAttributeB2BCustomer = 12,
			/// <summary>
			/// DefinitionTextAttributeB2BCustomer
			/// </summary>
			DefinitionTextAttributeB2BCustomer = 13,
			/// <summary>
			/// WindowTitleAttributeCancellation
			/// </summary>
			WindowTitleAttributeCancellation = 14,
			/// <summary>
			/// DefinitionTextAttributeCancellation
			/// </summary>
			DefinitionTextAttributeCancellation = 15,
			/// <summary>
			/// The header text displayed in the dialog to modify transaction attributes in the cash desk application (.Net 4.0)
			/// </summary>
			HeaderTransactionAttribute = 16,
			/// <summary>
			/// The error text displayed if the value of a mandatory attribute is empty or not set
			/// </summary>
			AttributeErrorMandatoryValue = 17,
			/// <summary>
			/// WindowTitleSaleAttribute
			/// </summary>
			WindowTitleSaleAttribute = 18,
			/// <summary>
			/// DefinitionTextSaleAttribute
			/// </summary>
			DefinitionTextSaleAttribute = 19,

			/// <summary>
			/// The dialog title text displayed in CashDeskApplication as LocalizationNumber
			/// </summary>
			WindowTitleVariableUnitPriceMilesDiscount = 20,
			/// <summary>
			/// The definition text displayed in the Miles &amp; More dialog as
			/// LocalizationNumber in the CashDeskApplication
			/// </summary>
			DefinitionTextVariableUnitPriceMilesDiscount = 21,

			/// <summary>
			/// The dialog title text displayed in CashDeskApplication as LocalizationNumber
			/// </summary>
			WindowTitlePackageProduct = 22,
			/// <summary>
			/// The definition text displayed in the package product dialog as
			/// LocalizationNumber in the CashDeskApplication
			/// </summary>
			DefinitionTextPackageProduct = 23,

			/// <summary>
			/// WindowTitle
			/// </summary>
			WindowTitleVariableAmount = 24,
			/// <summary>
			/// DefinitionText
			/// </summary>
			DefinitionTextVariableAmount = 25
		}

		#endregion
	}
}
