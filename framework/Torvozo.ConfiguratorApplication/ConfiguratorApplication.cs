/*
 * Connects the configurator module to the cash desk. It holds a right check for showing the
 * preferences pad, and pads that list a fixed set of ids by fetching each object from the
 * services. Its preferences pad edits a single entry in a property sheet and saves it through the
 * preferences service. The list windows only set a title over a given array, and the texts hold
 * their captions. Both pads work on the login converted into a cash-desk login. Saving preferences
 * checks the modification right, writes, shows the result, and lets the base save go ahead only on
 * success.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.ConfiguratorApplication.Services;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.ConfiguratorApplication
{
    /// <summary>
    /// The configurator module as the cash desk uses it: its rights.
    /// </summary>
    public static class ConfiguratorApplicationHelper
    {
        public static bool IsDisplayPreferenceObjectPadAllowed(ServicesLoginView login)
        {
            // The right is requested only when the login converts; otherwise the answer is false.
            Torvozo.CashDeskServices.LoginView cashDeskLogin = Torvozo.Application.HelperClass.ToCashDeskLogin(login);
            ValidationView right = cashDeskLogin == null ? null : LoginServiceManager.MyInstance.GetLoginRight(cashDeskLogin, LoginFunctionEnum.DisplayPreferenceObjectPad);
            // A missing right counts as refused here.
            return right != null && right.Value;
        }
    }

    /// <summary>
    /// Base of the pads limited to a list of ids: each id shown by its object's text.
    /// </summary>
    public abstract class LimitedObjectPadWindowManager : ObjectPadWindowManager
    {
        /// <summary>
        /// Kept as given; LoadObjects reads it on each load.
        /// </summary>
        private readonly string[] _ids;

        protected LimitedObjectPadWindowManager(ServicesLoginView login, string[] ids, string titleText)
            : base(login)
        {
            _ids = ids;
            TitleText = titleText;
        }

        /// <summary>
        /// Returns the object for one id; LoadObjects calls it once per id with the converted
        /// login.
        /// </summary>
        protected abstract BaseView GetView(Torvozo.CashDeskServices.LoginView login, string id);

        protected override ShortView[] LoadObjects()
        {
            Torvozo.CashDeskServices.LoginView login = ToCashDeskLogin(Login);
            // The login is converted once per load and captured by the delegate, so every id is
            // fetched with the same cash-desk login.
            return ShortViewsOf(_ids, delegate(string id) { return GetView(login, id); });
        }
    }

    /// <summary>
    /// Business customers by id, through ConfiguratorObjects.GetB2BCustomer.
    /// </summary>
    public class LimitedB2BCustomerObjectPadWindowManager : LimitedObjectPadWindowManager
    {
        public LimitedB2BCustomerObjectPadWindowManager(ServicesLoginView login, string[] b2bCustomerIds)
            : base(login, b2bCustomerIds, ConfiguratorTexts.B2BCustomers)
        {
        }

        protected override BaseView GetView(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ConfiguratorObjects.GetB2BCustomer(login, id);
        }
    }

    /// <summary>
    /// Catalogs by id, through ConfiguratorObjects.GetCatalog.
    /// </summary>
    public class LimitedCatalogObjectPadWindowManager : LimitedObjectPadWindowManager
    {
        public LimitedCatalogObjectPadWindowManager(ServicesLoginView login, string[] catalogIds)
            : base(login, catalogIds, ConfiguratorTexts.Catalogs)
        {
        }

        protected override BaseView GetView(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ConfiguratorObjects.GetCatalog(login, id);
        }
    }

    /// <summary>
    /// Price categories by id, through ConfiguratorObjects.GetPriceCategory.
    /// </summary>
    public class LimitedPriceCategoryObjectPadWindowManager : LimitedObjectPadWindowManager
    {
        public LimitedPriceCategoryObjectPadWindowManager(ServicesLoginView login, string[] priceCategoryIds)
            : base(login, priceCategoryIds, ConfiguratorTexts.PriceCategories)
        {
        }

        protected override BaseView GetView(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ConfiguratorObjects.GetPriceCategory(login, id);
        }
    }

    /// <summary>
    /// Products by id, through ConfiguratorObjects.GetProduct.
    /// </summary>
    public class LimitedProductObjectPadWindowManager : LimitedObjectPadWindowManager
    {
        public LimitedProductObjectPadWindowManager(ServicesLoginView login, string[] productIds)
            : base(login, productIds, ConfiguratorTexts.Products)
        {
        }

        protected override BaseView GetView(Torvozo.CashDeskServices.LoginView login, string id)
        {
            return ConfiguratorObjects.GetProduct(login, id);
        }
    }

    /// <summary>
    /// The cash desk's preferences: one entry, edited in its property sheet and saved on OK.
    /// </summary>
    public class PreferenceObjectPadWindowManager : ObjectPadWindowManager
    {
        /// <summary>
        /// The pad's only id. LoadObjects lists it and Preferences.UniqueId returns it, so both
        /// name the same entry.
        /// </summary>
        private const string _cPreferencesId = "Preferences";

        public PreferenceObjectPadWindowManager(ServicesLoginView login)
            : base(login)
        {
            TitleText = ConfiguratorTexts.Preferences;
        }

        protected override ShortView[] LoadObjects()
        {
            return new ShortView[] { new ShortView(_cPreferencesId, ConfiguratorTexts.Preferences, ConfiguratorTexts.Preferences) };
        }

        public override IStorableObject GetObject(object id)
        {
            // The id is ignored because there is a single preferences set, fetched fresh on each
            // call. Returns null when the service returns none.
            PreferencesView preferences = PreferencesServiceManager.MyInstance.GetPreferences();
            return preferences == null ? null : new Preferences(preferences);
        }

        public override PropertySheetControl GetPropertySheetControl(object id, out Size propertySheetSize)
        {
            propertySheetSize = PresentationLayerHelper.cSecondaryWindowSmallSize;
            // A new sheet is created on each call, at the small secondary-window size.
            return new PreferencesPropertySheet();
        }

        protected override void SaveObject(object id, IStorableObject storableObject)
        {
            ValidationView right = PreferencesServiceManager.MyInstance.IsPreferencesModificationAllowed(ToCashDeskLogin(Login));
            // A right that is present and false is shown instead of writing. A null or true right
            // lets SetPreferences run, and its result is shown. Example: with a false right
            // nothing is written, the refusal is shown and the base save is skipped.
            ValidationView saved = right != null && !right.Value ? right : PreferencesServiceManager.MyInstance.SetPreferences(((Preferences)storableObject).View);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, saved);
            // A null result counts as success, so the base save runs in that case too.
            if (saved == null || saved.Value)
            {
                base.SaveObject(id, storableObject);
            }
        }

        /// <summary>
        /// The preferences as an object of the pad.
        /// </summary>
        private class Preferences : StorableObject
        {
            /// <summary>
            /// The same view object the sheet edits. Edits go straight into it, and SaveObject
            /// sends it.
            /// </summary>
            private readonly PreferencesView _view;

            public Preferences(PreferencesView view)
            {
                _view = view;
            }

            public PreferencesView View
            {
                get { return _view; }
            }

            public override object UniqueId
            {
                get { return _cPreferencesId; }
            }

            /// <summary>
            /// Called by the sheet after each edit to ask for a save.
            /// </summary>
            public void Changed()
            {
                OnSaveRequired(EventArgs.Empty);
            }

            public override string ToString()
            {
                return ConfiguratorTexts.Preferences;
            }
        }

        /// <summary>
        /// The preferences' fields: on-line check interval, production deadline, dynamic pricing.
        /// </summary>
        private class PreferencesPropertySheet : PropertySheetControl
        {
            private readonly NumericUpDown _checkOnLine = new NumericUpDown();
            private readonly NumericUpDown _deadline = new NumericUpDown();
            private readonly CheckBox _dynamicPricing = new CheckBox();

            public PreferencesPropertySheet()
            {
                TableLayoutPanel table = new TableLayoutPanel();
                table.Dock = DockStyle.Fill;
                table.ColumnCount = 2;
                // Upper bounds of the inputs; the minimums stay at the NumericUpDown default.
                _checkOnLine.Maximum = 1440;
                _deadline.Maximum = 100000;
                _dynamicPricing.AutoSize = true;
                AddRow(table, ConfiguratorTexts.CheckOnLineStatusInMinutes, _checkOnLine);
                AddRow(table, ConfiguratorTexts.DeadlineBeforeProductionInMinutes, _deadline);
                AddRow(table, ConfiguratorTexts.IsDynamicPricing, _dynamicPricing);
                Controls.Add(table);
            }

            private static void AddRow(TableLayoutPanel table, string text, Control control)
            {
                Label label = new Label();
                label.Text = text;
                label.AutoSize = true;
                // Each call grows the table by one row, then places the label in column 0 and the
                // control in column 1 of that new last row.
                table.RowCount++;
                table.Controls.Add(label, 0, table.RowCount - 1);
                table.Controls.Add(control, 1, table.RowCount - 1);
            }

            protected override void BindProperties()
            {
                base.BindProperties();
                // Anything other than a Preferences object leaves the fields untouched.
                Preferences preferences = WorkingObject as Preferences;
                if (preferences == null)
                {
                    return;
                }
                // NumericUpDown throws when Value is set outside Minimum..Maximum, so the stored
                // minutes are clamped first. Example: a stored 2000 shows as 1440.
                _checkOnLine.Value = Math.Max(_checkOnLine.Minimum, Math.Min(_checkOnLine.Maximum, preferences.View.CheckOnLineStatusInMinutes));
                _deadline.Value = Math.Max(_deadline.Minimum, Math.Min(_deadline.Maximum, preferences.View.DeadlineBeforeProductionInMinutes));
                _dynamicPricing.Checked = preferences.View.IsDynamicPricing;
                // Handlers are attached after the initial values are set, so loading does not mark
                // the preferences changed. Each edit writes the control's value back into the
                // view, truncated to int, and asks for a save.
                _checkOnLine.ValueChanged += delegate { preferences.View.CheckOnLineStatusInMinutes = (int)_checkOnLine.Value; preferences.Changed(); };
                _deadline.ValueChanged += delegate { preferences.View.DeadlineBeforeProductionInMinutes = (int)_deadline.Value; preferences.Changed(); };
                _dynamicPricing.CheckedChanged += delegate { preferences.View.IsDynamicPricing = _dynamicPricing.Checked; preferences.Changed(); };
            }
        }
    }

    #region List windows

    /// <summary>
    /// Each list window passes its array to the base and sets its title; the login is not used.
    /// </summary>
    public class B2BCustomerListWindowManager : ListWindowManager
    {
        public B2BCustomerListWindowManager(ServicesLoginView login, B2BCustomerView[] b2bCustomers)
            : base(b2bCustomers)
        {
            TitleText = ConfiguratorTexts.B2BCustomers;
        }
    }

    public class CatalogListWindowManager : ListWindowManager
    {
        public CatalogListWindowManager(ServicesLoginView login, CatalogView[] catalogs)
            : base(catalogs)
        {
            TitleText = ConfiguratorTexts.Catalogs;
        }
    }

    public class PriceCategoryListWindowManager : ListWindowManager
    {
        public PriceCategoryListWindowManager(ServicesLoginView login, PriceCategoryView[] priceCategories)
            : base(priceCategories)
        {
            TitleText = ConfiguratorTexts.PriceCategories;
        }
    }

    public class ProductCategoryListWindowManager : ListWindowManager
    {
        public ProductCategoryListWindowManager(ServicesLoginView login, ProductCategoryView[] productCategories)
            : base(productCategories)
        {
            TitleText = ConfiguratorTexts.ProductCategories;
        }
    }

    public class ValidityCategoryListWindowManager : ListWindowManager
    {
        public ValidityCategoryListWindowManager(ServicesLoginView login, ValidityCategoryView[] validityCategories)
            : base(validityCategories)
        {
            TitleText = ConfiguratorTexts.ValidityCategories;
        }
    }

    public class ConsumerCategoryListWindowManager : ListWindowManager
    {
        public ConsumerCategoryListWindowManager(ServicesLoginView login, ConsumerCategoryView[] consumerCategories)
            : base(consumerCategories)
        {
            TitleText = ConfiguratorTexts.ConsumerCategories;
        }
    }

    public class ProductListWindowManager : ListWindowManager
    {
        public ProductListWindowManager(ServicesLoginView login, ProductView[] products)
            : base(products)
        {
            TitleText = ConfiguratorTexts.Products;
        }
    }

    #endregion

    /// <summary>
    /// The configurator module's texts.
    /// </summary>
    internal static class ConfiguratorTexts
    {
        /// <summary>
        /// Window titles and field labels of the configurator pads and lists.
        /// </summary>
        public const string B2BCustomers = "Business customers";
        public const string Catalogs = "Catalogs";
        public const string PriceCategories = "Price categories";
        public const string ProductCategories = "Product categories";
        public const string ValidityCategories = "Validity categories";
        public const string ConsumerCategories = "Consumer categories";
        public const string Products = "Products";
        public const string Preferences = "Preferences";
        public const string CheckOnLineStatusInMinutes = "Check the on-line status every (minutes)";
        public const string DeadlineBeforeProductionInMinutes = "Deadline before production (minutes)";
        public const string IsDynamicPricing = "Dynamic pricing";
    }
}
