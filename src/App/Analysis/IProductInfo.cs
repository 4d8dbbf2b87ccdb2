/*
 * Read-only description of a product: its title, help link, enabled and visible flags, and a
 * change handler.
 */
using System;

using CLRTools;
using Geometry;
using Krypton;
using Krypton.Rules;
using KryptonUI;

namespace App.Analysis
{
	interface IProductInfo
	{
		System.Uri HelpUrl { get; }

		string Title { get; }

		bool IsEnabled { get; }

		EventHandler Changed { get; }

		bool IsVisible { get; }
	}
}
