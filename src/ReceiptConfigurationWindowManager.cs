/*
 * Keeps a receipt list and two id sets, automatic and on demand, built from a
 * ReceiptConfigurationView, and builds a panel with one checked list per set plus a comment box.
 * The check boxes and the text box write straight into those sets and into Comment, so
 * GetAutomaticConfigurations and GetOnDemandConfigurations return whatever is ticked at call time,
 * filtered from the shared list in its stored order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// The receipt configuration window: which receipts are printed automatically, which on demand,
	/// and a comment.
	/// </summary>
	internal class ReceiptConfigurationWindowManager : SecondaryWindowManager
	{
		#region Fields

		/// <summary>
		/// Each receipt appears once, keyed by Id, in the order first met (automatic ones, then
		/// on-demand ones); both check lists index into this list, so their item positions must
		/// match it.
		/// </summary>
		private readonly List<ListItemView> _receipts = new List<ListItemView>();
		private readonly HashSet<string> _automatic = new HashSet<string>();
		private readonly HashSet<string> _onDemand = new HashSet<string>();

		#endregion

		#region c'tor

		/// <summary>
		/// Only gives the window its frame (the configuration level question).
		/// </summary>
		public ReceiptConfigurationWindowManager()
		{
		}

		public ReceiptConfigurationWindowManager(ReceiptConfigurationView view, string header)
		{
			ControlHeader = header;
			Comment = view.Comment;
			// Null arrays count as empty. A receipt listed both as automatic and on demand is
			// added here only once, but its id still goes into both sets below.
			foreach (ListItemView receipt in (view.AutomaticReceipts ?? new ListItemView[0]).Concat(view.OnDemandReceipts ?? new ListItemView[0]))
			{
				if (!_receipts.Any(r => r.Id == receipt.Id))
				{
					_receipts.Add(receipt);
				}
			}
			_automatic.UnionWith((view.AutomaticReceipts ?? new ListItemView[0]).Select(r => r.Id));
			_onDemand.UnionWith((view.OnDemandReceipts ?? new ListItemView[0]).Select(r => r.Id));
		}

		#endregion

		#region Properties and methods

		public string Comment { get; set; }

		public ListItemView[] GetAutomaticConfigurations()
		{
			return _receipts.Where(r => _automatic.Contains(r.Id)).ToArray();
		}

		public ListItemView[] GetOnDemandConfigurations()
		{
			return _receipts.Where(r => _onDemand.Contains(r.Id)).ToArray();
		}

		public override Control CreateView()
		{
			TableLayoutPanel panel = new TableLayoutPanel();
			panel.Dock = DockStyle.Fill;
			panel.ColumnCount = 2;
			panel.Controls.Add(new Label { Text = "Automatic", AutoSize = true }, 0, 0);
			panel.Controls.Add(new Label { Text = "On demand", AutoSize = true }, 1, 0);
			panel.Controls.Add(CreateList(_automatic), 0, 1);
			panel.Controls.Add(CreateList(_onDemand), 1, 1);
			TextBox comment = new TextBox { Text = Comment, Dock = DockStyle.Fill };
			// Keeps Comment in step with each edit, so the property holds the typed text without
			// reading the box back.
			comment.TextChanged += delegate { Comment = comment.Text; };
			panel.Controls.Add(comment, 0, 2);
			panel.SetColumnSpan(comment, 2);
			return panel;
		}

		private CheckedListBox CreateList(HashSet<string> selected)
		{
			CheckedListBox list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
			foreach (ListItemView receipt in _receipts)
			{
				list.Items.Add(receipt.StringRepresentation, selected.Contains(receipt.Id));
			}
			// e.Index maps to _receipts because items were added in that order; ItemCheck fires
			// before the state changes, hence NewValue.
			list.ItemCheck += delegate(object sender, ItemCheckEventArgs e)
			{
				if (e.NewValue == CheckState.Checked)
				{
					selected.Add(_receipts[e.Index].Id);
				}
				else
				{
					selected.Remove(_receipts[e.Index].Id);
				}
			};
			return list;
		}

		#endregion
	}
}
