// Namespaces of the cash desk that its files import; no type of them is used yet.
namespace Torvozo.CashDeskApplication.Menus { }
namespace Torvozo.CashDeskApplication.Receipts { }
namespace Torvozo.CashDeskApplication.Helpers { }
namespace Torvozo.CashDeskApplication.ExtendedCommands.Service { }
