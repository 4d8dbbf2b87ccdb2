using System;
using System.Collections.Generic;

namespace App.Analysis
{
	/// <summary>
	/// Keeps track of all documents created for data providers
	/// </summary>
	internal static class DocumentManager
	{
		private static List<IChangeableDocument> documents = new List<IChangeableDocument>();

		/// <summary>
		/// Creates a new document and tracks it until it is disposed
		/// </summary>
		public static IChangeableDocument CreateDocument(object aDoc, Krypton.IDataProvider aDataProvider)
		{
			AnalysisDocument document = new AnalysisDocument(aDoc, aDataProvider);
			documents.Add(document);
			document.PostDisposed += OnDocumentPostDisposed;
			return document;
		}

		private static void OnDocumentPostDisposed(object aSender, EventArgs aArgs)
		{
			IChangeableDocument document = aSender as IChangeableDocument;
			document.PostDisposed -= OnDocumentPostDisposed;
			documents.Remove(document);
		}

		/// <summary>
		/// Gets the documents that use the given data provider or one with the same parent assembly
		/// </summary>
		public static List<IChangeableDocument> GetDocumentsForProvider(Krypton.IDataProvider aDataProvider)
		{
			if (aDataProvider == null || aDataProvider.ParentAssembly == null)
				return null;

			List<IChangeableDocument> result = new List<IChangeableDocument>();
			foreach (IChangeableDocument document in documents)
			{
				if (document.DataProvider == aDataProvider)
					result.Add(document);
				else if (document.DataProvider != null && document.DataProvider.ParentAssembly != null
					&& document.DataProvider.ParentAssembly == aDataProvider.ParentAssembly)
					result.Add(document);
			}
			return result;
		}
	}
}
