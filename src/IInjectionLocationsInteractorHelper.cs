using System;
using CLRTools;
using App.Analysis;

namespace Krypton
{
    /// <summary>
    /// Class to interact with the injections data
    /// </summary>
    public abstract class IInjectionLocationsInteractorHelper : IInjectionLocationInteractor
    {
		/// <inheritdoc />
		public abstract void ShowInjectionLocations(bool aShow);

		/// <inheritdoc />
		public abstract void AddInjectionLocations();

		/// <inheritdoc />
		public abstract void RemoveInjectionLocations();

		/// <inheritdoc />
		public abstract void MoveInjectionLocations();

		/// <inheritdoc />
		public abstract void Finish();

		/// <inheritdoc />
		public abstract bool TakesUIResponsibility { get; }

		/// <inheritdoc />
		public abstract void UpdateInjectLocations(object aSender, EventArgs aArgs);

		/// <inheritdoc />
		public abstract int InjectionLocationsCount { get; }

		/// <inheritdoc />
		public event EventHandler LocationsChanged;

	    /// <summary>
	    /// Raises the <see cref="LocationsChanged"/> event
	    /// </summary>
	    /// <param name="aSkipDocumentChanged"> Skip notification of DocumentChanged event </param>
	    /// <param name="aChangeType"> What kind of change the document underwent </param>
	    protected virtual void OnLocationsChanged(DocumentChangeType aChangeType = DocumentChangeType.Inject, bool aSkipDocumentChanged = false)
	    {
			LocationsChanged?.Invoke(this, new EventArgs<LocationsChangeInfo>
		    (
				new LocationsChangeInfo( aChangeType, InjectionLocationsCount, aSkipDocumentChanged )
			));
	    }

		/// <inheritdoc />
		public event EventHandler UserCancelled;

	    /// <summary>
	    /// Raises the <see cref="UserCancelled"/> event
	    /// </summary>
	    protected virtual void OnUserCancelled() { UserCancelled?.Invoke(this, null); }
    }
}
