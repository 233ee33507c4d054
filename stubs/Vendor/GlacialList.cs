// Stand-in for GlacialComponents.Controls.GlacialList: a ListView in details view with the
// Columns / Items / GLItem / SubItems members the restore control calls.
using System.Collections;
using System.Windows.Forms;

namespace GlacialComponents.Controls
{
	/// <summary>
	/// Built on the WinForms ListView in details view, whereas GlacialList is a control of its own
	/// that draws its rows; each row here is a ListViewItem whose Tag holds the GLItem that wraps
	/// it.
	/// </summary>
	public class GlacialList : ListView
	{
		private GLColumnCollection columns;
		private GLItemCollection items;

		public GlacialList()
		{
			View = View.Details;
			FullRowSelect = true;
			columns = new GLColumnCollection(this);
			items = new GLItemCollection(this);
		}

		public new GLColumnCollection Columns { get { return columns; } }
		public new GLItemCollection Items { get { return items; } }
	}

	public class GLColumnCollection
	{
		private GlacialList owner;
		internal GLColumnCollection(GlacialList list) { owner = list; }
		public int Count { get { return ((ListView)owner).Columns.Count; } }
		public void Add(string strText, int intWidth) { ((ListView)owner).Columns.Add(strText, intWidth); }
	}

	/// <summary>
	/// A row; SubItems[0] is the row's own text, and every column has a sub-item from the start.
	/// </summary>
	public class GLItem
	{
		internal ListViewItem lvi;
		private GLSubItem[] subItems;

		internal GLItem(ListViewItem item, int intColumns)
		{
			lvi = item;
			lvi.Tag = this;
			while (lvi.SubItems.Count < intColumns)
				lvi.SubItems.Add("");
			subItems = new GLSubItem[lvi.SubItems.Count];
			for (int i = 0; i < subItems.Length; i++)
				subItems[i] = new GLSubItem(lvi.SubItems[i]);
		}

		public string Text { get { return lvi.Text; } set { lvi.Text = value; } }
		public object Tag { get; set; }
		public GLSubItem[] SubItems { get { return subItems; } }
	}

	public class GLSubItem
	{
		private ListViewItem.ListViewSubItem sub;
		internal GLSubItem(ListViewItem.ListViewSubItem s) { sub = s; }
		public string Text { get { return sub.Text; } set { sub.Text = value; } }
	}

	public class GLItemCollection : IEnumerable
	{
		private GlacialList owner;
		internal GLItemCollection(GlacialList list) { owner = list; }

		private ListView.ListViewItemCollection Rows { get { return ((ListView)owner).Items; } }

		public GLItem this[int index] { get { return (GLItem)Rows[index].Tag; } }

		public GLItem Add(string strText)
		{
			GLItem item = new GLItem(new ListViewItem(strText), System.Math.Max(owner.Columns.Count, 1));
			Rows.Add(item.lvi);
			return item;
		}

		public void Remove(GLItem item) { Rows.Remove(item.lvi); }
		public void Clear() { Rows.Clear(); }
		public int FindItemIndex(GLItem item) { return Rows.IndexOf(item.lvi); }

		public IEnumerator GetEnumerator()
		{
			ArrayList list = new ArrayList();
			foreach (ListViewItem lvi in Rows)
				list.Add(lvi.Tag);
			return list.GetEnumerator();
		}
	}
}
