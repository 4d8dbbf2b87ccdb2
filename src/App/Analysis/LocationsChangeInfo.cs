namespace App.Analysis
{
	/// <summary>
	/// Data passed with a change of the injection locations
	/// </summary>
	internal struct LocationsChangeInfo
	{
		/// <summary>
		/// What kind of change the document underwent
		/// </summary>
		public Krypton.DocumentChangeType ChangeType;

		/// <summary>
		/// Number of injection locations after the change
		/// </summary>
		public int LocationCount;

		/// <summary>
		/// Skip notification of DocumentChanged event
		/// </summary>
		public bool SkipDocumentChanged;

		public LocationsChangeInfo(Krypton.DocumentChangeType aChangeType, int aLocationCount, bool aSkipDocumentChanged)
		{
			ChangeType = aChangeType;
			LocationCount = aLocationCount;
			SkipDocumentChanged = aSkipDocumentChanged;
		}
	}
}
