/*
 * Declares the contracts between Krypton and its host application. The data provider supplies a
 * part's name, units, facets, material, injection locations and pull direction. The analysis model
 * and the managed document are built on that data. The highlighter, injection-location interactor
 * and transaction manager are used while results are shown. A document exposes the host object and
 * its data provider, and SimulationDfmService uses both as lookup keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing; using System.IO; using System.Linq; using CLRTools; using CLRTools.Collections; using Geometry;
using Krypton.Rules;
using KryptonUI;
using Material;

namespace Krypton
{
	public enum PostEventName
	{
        Open,	    
        Save,
        SaveAs,
        Unknown
    }

	/// <summary>
	/// Receives a host file event as a PostEventName together with the name of the file involved.
	/// </summary>
	public interface IPostEventExecuter
	{
	    void ExecutePostEvent(PostEventName aEvent, string aFileName);
	}
	
	public interface IAnimationAction
	{
		event EventHandler Finished;
		event EventHandler Terminated;
	}
	
    /// <summary>
    /// Several documents can share one provider. SimulationDfmService.UnManage disposes the removed
    /// document and then refreshes the views of another document found for the same provider.
    /// </summary>
    public interface IDataProvider : IDisposable
    {
 	    string DocumentName { get; }
 	    string CTMFileName { get; }

		/// <summary>
		/// NO_REASON (0) is the only value meaning the part's data can be analysed.
		/// </summary>
		UnsupportedDataReason HasSupportedData { get; }
	
		UnitLengthType Units { get; }
		UnitLengthType DisplayLengthUnits { get; }
		UnitMassType DisplayMassUnits { get; }
		
		bool GetGeometricAttribs(GeometricAttribs aModel);
		bool GetFacets(FacetedRep aFacetRep);
		
		string GetMaterial();
		void SetMaterial(string aId);
		void SetMaterialMapping(string aId);
		void ResetMaterialMapping();
        void LoadMaterialMapping(string aFileName);
        
		IHighlighter GetHighlighter(bool aQuery, bool aCreate);
		Tuple<Geometry.Vertex[], Geometry.Vertex[], Geometry.Vertex[], Geometry.Vertex[]> GetInjectionLocations();
		void CloseKrypton(IntPtr aHandle);
		IInjectionLocationInteractor GetInjectionLocationInteractor();

		Material.IMaterial GetCustomMaterial();

        Color PartColour { get; }

		ITransactionManager GetTransactionManager();

		IAssembly ParentAssembly { get; }

		object Document { get; }

		IList<Triangle> OriginalModelTriangles { get; }
		Vertex PullDirectionLocation { get; }
		Vertex PullDirectionVector { get; }
	}
	
	public interface IAssembly : ICollection<IDataProvider>
	{
		IDataProvider this[int index] { get; }
		IDataProvider GetAt(int index);
	}
	
	public interface IModel
	{
		string DocumentName { get; set; }
		GeometricAttribs Attribs { get; set; }
		UnitLengthType CADLengthUnit { get; set; }
		UnitMassType CADMassUnits { get; set; }

		void ConvertInjectionUnits();
		void ConvertModelUnits();
		
		/// <summary>
		/// ReportLauncher enables its analyzer only when FacetRep is non-null and its Triangles
		/// list holds at least one triangle, so an empty facet set disables it.
		/// </summary>
		FacetedRep FacetRep { get; set; }
		IList<Triangle> OriginalModelTriangles { get; set; }
		IList<Vertex> OriginalInjectionLocations { get; set; }
		IList<Vertex> OriginalInjectionNormals { get; set; }
		UnitSystem ImpliedUnitSystem { get; }
		IList<Vertex> InjectionLocations { get; set; }
		IList<Vertex> InjectionLocationNormals { get; set; }
		Vertex PullDirectionLocation { get; set; }
		Vertex PullDirectionVector { get; set; }
		IVoxelMesh Mesh { get; set; }
		uint NumberOfInjectionLocations { get; }
		Plastic Plastic { get; set; }
		IVoxelMeshResults Results { get; set; }
		UnitLengthType Units { get; set; }
	}	

    public interface IKryptonDoc
    {
	    string DocumentName { get; }
	    string CTMFileName { get; }

		/// <summary>
		/// Add a view handle to this document
		/// </summary>
		/// <param name="view">The handle of the UI</param>
		void AddView(IntPtr aView, bool aBypassNativeWindow = false);
		/// <summary>
		/// The overload without aBoundTo defaults aBypassNativeWindow to false, while this one
		/// requires all three arguments.
		/// </summary>
		void AddView(IntPtr aHWnd, IntPtr aBoundTo, bool aBypassNativeWindow);

		/// <summary>
		/// Views come back through an out list. SimulationDfmService.UnManage removes each returned
		/// view and, if there was at least one, invalidates all windows so they repaint.
		/// </summary>
		void GetViews(out List<IntPtr> aViews);

		/// <summary>
		/// Remove the specified UI
		/// </summary>
		/// <param name="view">The handle of the UI</param>
		void RemoveView(IntPtr aHWnd);

		/// <summary>
		/// Without a data provider, SimulationDfmService finds a managed document by comparing Data
		/// with the host's document object by reference. With a provider it compares DataProvider
		/// instead, so when two documents share one provider the first one in the list matches.
		/// </summary>
		object Data { get; }
		IDataProvider DataProvider { get; }

		/// <summary>
		/// Return the associated UI
		/// </summary>
		/// <param name="view">The handle of the UI</param>
		IKryptonUI GetUI(IntPtr lWnd);

		void HideUI(IntPtr aHwnd);
		bool IsKryptonUIVisible(IntPtr aHwnd);
		void RefreshUIs();
		void ShowUI(IntPtr aHwnd);


		event EventHandler<EventArgs<UserFocusInfo>> GetFocus;
		
		bool IsKryptonUIVisible();
		bool HasModalDialogOpen();
		void HideAllUIs();
		void ShowAllUIs();
		void TurnOffHighlight();

		void RecalcRulesMessages();
				
		event EventHandler AnalysisCompleted;
		event EventHandler AnalysisStarted;
		/// <summary>
		/// Defaults to Geometry. Because the type is a flag set, one call can report several kinds,
		/// for example Geometry | Material = 0x03.
		/// </summary>
		void DocumentChanged(DocumentChangeType aType = DocumentChangeType.Geometry);

		IList<Vertex> GetInjectionLocations();

		IModel Model { get; }
		
		void SelectMaterial(IntPtr aHwnd);
    }

	public interface IHighlighter
	{
		void Highlight(HighlightDetails aDetails, VoxelResultType aResultType);
		
		void StopHighlighting(bool aDestoryARKWindow, int aTransacting, bool bTransactionInProgress);
		void PlayAnimation(HighlightDetails aDetails);
		void PauseAnimation();
		void StopAnimation();
		void LoopAnimation(HighlightDetails aDetails, bool aPushed);
		void ShowAnimationFrame(HighlightDetails aDetails, uint aFrame);
		System.Windows.Forms.UserControl CreateFinishedPartViewScene(HighlightDetails aDetails, bool aShow);

		bool FPVAllowed { get; }
		void ShowMaterialProperties(); 
		void SaveFinishedPartImage();
	    void HighlightFinishedPartDefects(bool aShow);
	    void ShowFinishedPartEnvironment(bool aShow);
		event EventHandler<EventArgs<uint>> FrameChanged;

		IAnimationAction GetAnimationAction();

		void SetPostResultRotation(double aRotationAngle, Geometry.Vertex aRotationVector, Geometry.Vertex aRotationPoint);
	}		    
   
 

 	public interface IInjectionLocationInteractor
    {
	    void ShowInjectionLocations(bool aShow);
	    
		void AddInjectionLocations();
		void RemoveInjectionLocations();
		void MoveInjectionLocations();

		event EventHandler LocationsChanged;
	
		void Finish();

		event EventHandler UserCancelled;

		bool TakesUIResponsibility { get; }

	    void UpdateInjectLocations(object aSender, EventArgs aArgs);

		int InjectionLocationsCount { get; }
	}

	public interface ITransactionManager
	{
	    void CommandActioned(object aSender, EventArgs<Rules.ActionId> aArgs);
		void HighlightApplied(object aSender, EventArgs<Rules.ActionId> aArgs);

		event EventHandler<EventArgs<Rules.ActionId>> TransactionApplied;
		event EventHandler<EventArgs<bool>> AutoApplyHighlightersChanged;
		event EventHandler<EventArgs<int>> InjectionLocationModeChanged;
	}

	/// <summary>
	/// DocumentChangeType
	/// Used to define the type of change made to the document.
	/// </summary>
	[Flags]
	public enum DocumentChangeType : byte
    {
		/// <summary>
		/// Each member is its own bit, so kinds combine without clashing: Geometry | Inject = 0x05
		/// and Material | Removed = 0x0A.
		/// </summary>
		Geometry = 0x01,
		Material = 0x02,
		Inject = 0x04,
		Removed = 0x08
    }
}

namespace Krypton.Rules
{
	/// <summary>
	/// The results setter is write-only, so a rule receives the current voxel results but cannot
	/// read them back through this interface.
	/// </summary>
	public interface IInjectionRule
	{
		/// <summary>
		/// Set the current results 
		/// </summary>
		IVoxelMeshResults VoxelMeshResults { set; }
	}
}
