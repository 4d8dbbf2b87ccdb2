using System.Collections.Generic;

namespace App.Analysis
{
	/// <summary>
	/// Menu items offered for a document
	/// </summary>
	internal class MenuItemCollection
	{
		private List<IProductInfo> items;

		public MenuItemCollection(IChangeableDocument aDoc)
		{
			Populate(aDoc);
		}

		private void Populate(IChangeableDocument aDoc)
		{
			if (items != null)
				return;

			items = new List<IProductInfo>();
			items.Add(new ReportLauncher(aDoc));
			items.Add(new DocumentSaveCommand(aDoc));
		}

		/// <summary>
		/// Number of menu items
		/// </summary>
		public uint Count => (uint)items.Count;

		/// <summary>
		/// Gets the menu item at the given position
		/// </summary>
		public IProductInfo this[uint aIndex] => items[(int)aIndex];
	}
}
