using System;

namespace App.Analysis
{
	/// <summary>
	/// Exposes an <see cref="IProductInfo"/> as an external menu item
	/// </summary>
	internal class MenuItemAdapter : CLRTools.IExternalMenuItem
	{
		private IProductInfo productInfo;

		public MenuItemAdapter(IProductInfo aProductInfo)
		{
			productInfo = aProductInfo;
		}

		public Uri Icon => productInfo.HelpUrl;

		public string Text => productInfo.Title;

		public bool Enabled => productInfo.IsEnabled;

		public EventHandler Click => productInfo.Changed;

		public bool SaveMenuItem => productInfo.IsVisible;
	}
}
