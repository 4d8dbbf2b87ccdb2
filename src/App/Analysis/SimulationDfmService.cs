using System;
using System.Collections.Generic;
using System.Reflection;
using CLRTools;
using CLRTools.Collections;

namespace App.Analysis
{
	/// <summary>
	/// Implementation of <see cref="Krypton.ISimulationDFM"/> interface
	/// to define Krypton via a .Net based host application to manage
	/// different memory pools (static and dynamically allocated memory)
	/// </summary>
	internal sealed class SimulationDfmService : Krypton.ISimulationDFM
	{
		/// <summary>
		/// Builds a new instance of the class <see cref="SimulationDfmService"/>
		/// </summary>
		/// <param name="aHostName">Name of the App that is hosting Krypton</param>
		/// <param name="aProperties"><see cref="Krypton.ISettings"/> for the hosting application</param>
		/// <param name="aShowInstructions">String indicating if startup help instructions should be shown</param>
		private SimulationDfmService(string aHostName, Dictionary<string, string> aProperties, string aShowInstructions)
		{
			KryptonVersion.BuildInformation buildInfo = new ();
			if (string.IsNullOrEmpty(aHostName))
				throw new ArgumentException("Undefined Krypton host name");
		    if (aHostName == "Sandbox")
		    {
			    FillingPreview = true; // Sandbox mode, no license required and limitation in UI
		        VisibleUI = false; // Headless mode for test app (Sandbox)
		    }
		    else
		    {
			    new EnvironmentCheck();
			    if (0 != aHostName.CompareTo("SC12"))
			    {
			        if (0 != aHostName.CompareTo("SC12_Q"))
			        {
			            CERCIPInterop.StartCIP(Assembly.GetExecutingAssembly(), 
			                buildInfo.GetReleaseNumber() + buildInfo.GetRevisionString(), buildInfo.GetBuildNumber(), 
			                buildInfo.GetType(), KryptonRes.Properties.Resources.KryptonIcon.ToBitmap());
			        }
			    }
            }
            
			// Configure the license setting source
			KryptonUI.GeneralConfig.HostName = aHostName;

			// Check the licenses
			if ( !FillingPreview )
			{
				if (!aHostName.Equals("SC12_Q") )
				{
					licenseChecker = new LicenseChecker();
					try
					{
						licenseChecker.Start();
					}
					catch
					{
						CERCIPInterop.ExitCERCIP();
						throw;
					}
				}
			}

			// Configure if initial settings provided
			KryptonUI.IUIFactory.Settings.SetProperties( aProperties );

		    if ( !string.IsNullOrEmpty( aShowInstructions ) )
				KryptonUI.IUIFactory.Settings.ShowKryptonInstructions = aShowInstructions;

		    // Pre-allocate memory
			MemoryBlocks.Allocate();

			// Setup block memory for the voxelmesher
			Geometry.VoxelMesherMemoryBlocks.ByteBlock = MemoryBlocks.ByteBlock;
			Geometry.VoxelMesherMemoryBlocks.FloatBlock = MemoryBlocks.FloatBlock;
		}

		/// <summary>
		/// Static instance of <see cref="SimulationDfmService"/> class
		/// </summary>
		private static SimulationDfmService singletonInstance;

		private static bool fillingPreview;

		private LicenseChecker licenseChecker;

		/// <summary>
		/// Gets a reference to the <see cref="Krypton.ISimulationDFM"/> interface
		/// </summary>
		/// <param name="aHostName">Name of the App that is hosting Krypton</param>
		/// <param name="aProperties"><see cref="Krypton.ISettings"/> for the hosting application</param>
		/// <param name="aShowInstructions">String indicating if startup help instructions should be shown</param>
		/// <returns>An instance of the <see cref="Krypton.ISimulationDFM"/> class</returns>
		public static SimulationDfmService CreateInstance(string aHostName, Dictionary<string, string> aProperties, string aShowInstructions)
		{
			if (singletonInstance == null)
				singletonInstance = new SimulationDfmService(aHostName, aProperties, aShowInstructions);
			return singletonInstance;
		}

		/// <summary> 
		/// Indicates if UI should be visible or not
		/// </summary>
		public static bool VisibleUI
		{
			get => KryptonUI.IUIFactory.VisibleUI;
			private set => KryptonUI.IUIFactory.VisibleUI = value; 
		}
		/// <summary>
		/// True the automatic mesh generation is done when imporing part or CAD assembly data
		/// </summary>
		public static bool FillingPreview
		{
			get => fillingPreview;
			private set { if (value) Environment.SetEnvironmentVariable("RUNNING_DMS", "YES"); fillingPreview = value; }
		}
		
		public IntPtr WebServicesLoaderHandle => IntPtr.Zero;

		public void Initialize()
		{

		}

		public void Shutdown()
		{
			
		}

		/// <summary>
		/// Adds a new document to be managed by the functional interface
		/// </summary>
		/// <param name="aDoc">
		/// Document to manage
		/// </param>
		/// <param name="aDataProvider">
		/// Data provider 
		/// </param>
		/// <returns>
		/// Managed document
		/// </returns>
		public Krypton.IKryptonDoc Manage(object aDoc, Krypton.IDataProvider aDataProvider)
		{
			IChangeableDocument doc = FindManagedDoc(aDoc, aDataProvider);
			if (doc != null)
				return doc;

			doc = DocumentManager.CreateDocument(aDoc, aDataProvider);
			instances.Add(doc);
			return doc;
		}
		/// <summary>
		/// Determines if a document is managed by the functional interface
		/// </summary>
		/// <param name="aDoc">
		/// Document to test
		/// </param>
		/// <returns>
		/// <see langword="true"/> if managed, otherwise <see langword="false"/>
		/// </returns>
		public bool IsManaged(object aDoc) => FindManagedDoc(aDoc) != null;

		/// <summary>
		/// Remove the specified instance from management
		/// </summary>
		/// <param name="aDoc">
		/// Document to remove
		/// </param>
		public void UnManage(Krypton.IKryptonDoc aDoc) => UnManage(aDoc, null);

	    /// <summary>
	    ///  Remove the specified instance from management
	    /// </summary>
	    /// <param name="aDoc">
	    /// Document to remove
	    /// </param>
	    /// <param name="aDataProvider">
	    /// DataProvider to use to remove the doc
	    /// </param>
	    public void UnManage(Krypton.IKryptonDoc aDoc, Krypton.IDataProvider aDataProvider)
	    {
		    bool isManaged = false;
		    foreach (IChangeableDocument doc in instances)
		    {
			    if (aDataProvider != null ? ( doc.DataProvider == aDataProvider ) : doc == aDoc)
			    {
				    isManaged = true;
				    break;
			    }
		    }

		    if (!isManaged)
			    return;

		    var managedDoc = aDoc as IChangeableDocument;
		    if (managedDoc == null)
			    return;

		    List<nint> views = new List<nint>();
		    managedDoc.GetViews(out views);
		    foreach( nint view in views )
			    managedDoc.RemoveView(view);

		    if(views.Count > 0)
			    NativeMethods.InvalidateRect(IntPtr.Zero, IntPtr.Zero, true);

		    // Try to find another doc that can be displayed with the same actions
		    IChangeableDocument otherDoc = null;
		    if (managedDoc.DataProvider != null)
		    {
			    var matchingDocs = DocumentManager.GetDocumentsForProvider(managedDoc.DataProvider);
			    if (matchingDocs != null)
				    foreach (var matchingDoc in matchingDocs)
				    {
					    if (matchingDoc != managedDoc )
					    {
						    otherDoc = matchingDoc;
						    break;
					    }
				    }
		    }

		    instances.Remove(managedDoc);
		    managedDoc.Dispose();

		    // Refresh the views of the remaining document
		    otherDoc?.RefreshViews();
	    }
        
        /// <summary>
        /// Retries a pointer to a managed document
        /// </summary>
        /// <param name="aDoc">
        /// The document to use
        /// </param>
        /// <returns>
        /// An <see cref="Krypton.IKryptonDoc"/> instance for the specified document
        /// </returns>
        public Krypton.IKryptonDoc GetManagedDoc(object aDoc) => GetManagedDoc(aDoc, null);

        /// <summary>
        /// Retries a pointer to a managed document
        /// </summary>
        /// <param name="aDoc">
        /// The document to use
        /// </param>
        /// <param name="aDataProvider">
        /// The data provider to use to find the document
        /// </param>
        /// <returns>
        /// An <see cref="Krypton.IKryptonDoc"/> instance for the specified document
        /// </returns>
        public Krypton.IKryptonDoc GetManagedDoc(object aDoc, Krypton.IDataProvider aDataProvider) => FindManagedDoc(aDoc, aDataProvider);
        
        private IChangeableDocument FindManagedDoc(object aDoc, Krypton.IDataProvider aDataProvider = null)
		{
			foreach (IChangeableDocument doc in instances)
			{
				if (aDataProvider != null ? (doc.DataProvider == aDataProvider) : doc.Data == aDoc)
					return doc;
			}
			return null;
		}


		/// <summary>
		/// Shows the configuration UI for Krypton
		/// </summary>
		public void Configure()
		{
			var ui = KryptonUI.ConfigUIFactory.Create();
			ui.Show();
		}

		/// <summary>
		/// Releases all memory associated with Krypton
		/// </summary>
		public void Release()
		{
			while (instances.Count > 0)
			{
				UnManage(instances[0]);
			}
			licenseChecker?.Dispose();
			licenseChecker = null;
			singletonInstance = null;
			fillingPreview = false;

			Krypton.Rules.DataRangeManager.GetManager().Release();
			KryptonUI.IUIFactory.Destroy();
			KryptonUI.ConfigUIFactory.Destroy();
			Material.Plastics.GetDB().Destroy();
			Material.MaterialLookUp.Clear();
			CLRTools.CERCIPInterop.ExitCERCIP();
		}


		public bool SupportAutomaticAnalysis
		{
			set { KryptonUI.GeneralConfig.SupportsAutomaticAnalysis = value;}
		}
		public Krypton.ISettings Settings
		{
			get { return KryptonUI.IUIFactory.Settings;}
		}

		/// <summary>
		/// Lazy cache for the doc
		/// that manages Krypton
		/// </summary>
		private readonly System.Collections.Generic.List<IChangeableDocument> instances = new System.Collections.Generic.List<IChangeableDocument>();
	}
}
