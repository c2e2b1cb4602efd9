/*
 * Bundles the login, shift, transaction and product operation that a window manager works with;
 * the constructor sets all four and each can be replaced later through its property. The loader
 * builds one for the opening reports window, with only login and shift and null for the other two.
 */
using Torvozo.CashDeskServices;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Call context
    /// </summary>
    public class Context
    {
        /// <summary>
        /// Backing fields, read and written only through the matching properties.
        /// </summary>
        private LoginView _login;
        private ShiftView _shift;
        private TransactionView _transaction;
        private ProductOperationView _productOperation;

        /// <summary>
        /// Constructor
        /// </summary>
        public Context(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
            : base()
        {
            // Any argument may be null; nothing is checked here, as the reports context with null
            // transaction and product operation shows.
            Login = login;
            Shift = shift;
            Transaction = transaction;
            ProductOperation = productOperation;
        }

        /// <summary>
        /// Login data
        /// </summary>
        public LoginView Login
        {
            get
            {
                return _login;
            }
            set
            {
                _login = value;
            }
        }

        /// <summary>
        /// Shift data
        /// </summary>
        public ShiftView Shift
        {
            get 
            {
                return _shift;
            }
            set
            {
                _shift = value;
            }
        }

        /// <summary>
        /// Transaction data
        /// </summary>
        public TransactionView Transaction
        {
            get 
            { 
                return _transaction; 
            }
            set
            {
                _transaction = value;
            }
        }

        /// <summary>
        /// Product operation data
        /// </summary>
        public ProductOperationView ProductOperation
        {
            get
            {
                return _productOperation;
            }
            set
            {
                _productOperation = value;
            }
        }
    }
}
