/*
 * Reacts to a document change by rebuilding or updating the analysis model from the current
 * document, then running the analysis on it. Updates stay suspended through a holder for the whole
 * attempt. Unsupported data, unreadable facets, a failed analysis or any exception end in
 * AbortUpdate. Out-of-memory also turns automatic analysis off. Afterwards, a blocked work queue
 * triggers a restart.
 */
using System;
using System.Diagnostics;

using Geometry.Inspectors;

using Material;

internal sealed partial class DocumentChangeHandler : CLRTools.IDisposableEx, IDocumentObserver, Krypton.IKryptonDoc, IDisposable {

    /// <summary>
    /// Checks for any mold modifications to update current model geometry, injection sites, or plastic.
    /// Runs each analysis.
    /// </summary>
    /// <param name="aChange">The kind of change made to the current document.</param>
    public void ApplyDocumentChange(Krypton.DocumentChangeType aChange) {
        
        // Inject and Material changes are folded into Geometry here, so the tests on aChange below
        // see them as Geometry.
        if(aChange == Krypton.DocumentChangeType.Inject || aChange == Krypton.DocumentChangeType.Material) {
          
            aChange = Krypton.DocumentChangeType.Geometry;
        }

        // Disposed in the finally block, so it is released on every exit path, including the early
        // returns inside the try.
        SuspendUpdatesHolder holder = new SuspendUpdatesHolder(this);

        try {
            // Any reason other than None means the document is not analysed, and the return also
            // skips the checks after the try block.
            if(mDocument.HasSupportedData != Krypton.UnsupportedDataReason.None) {
                AbortUpdate();

                return;
            }

            if(mGeometrySource.GetGeometryHandler() == null) {
                mGeometrySource.UpdateGeometryHandler(mRunner.GetModel());
            }

            string materialName = mDocument.GetMaterial();
            // When the resulting name is null or empty, nothing is analysed and no abort is
            // raised.
            materialName = GetJsonString(materialName);

            if(!string.IsNullOrEmpty(materialName)) {
                DocumentState.DocumentChangeKind updateType = DocumentState.DocumentChangeKind.Geometry;

                
                // A fresh model is filled from the document each time this branch runs, rather
                // than updating the runner's existing model.
                if(aChange == Krypton.DocumentChangeType.Geometry || mRunner.GetModel() == null) {
                    Krypton.IModel model = new ModelData();
                    Material.Plastic currPlastic = mMaterialSelection.Material as Material.Plastic;
                    // Passed by ref so the call can substitute a plastic, since the as-cast yields
                    // null when the selection is not a Plastic.
                    SetDefaultPartMaterial(ref currPlastic);

                    model.Plastic = currPlastic;
                    model.Units = mDocument.Units;
                    model.CADLengthUnit = mDocument.DisplayLengthUnits;
                    model.CADMassUnits = mDocument.DisplayMassUnits;
                    model.InjectionLocations = mDocument.GetInjectionLocations();
                    model.DocumentName = mDocument.DocumentName;

                    // On facet failure the runner loses its handler, while the geometry source
                    // keeps whatever handler it had.
                    if(!mDocument.GetFacets(model.FacetRep)) {
                        AbortUpdate();
                        mRunner.SetGeometryHandler(null);
                    }
                    else {
                        if(!mDocument.GetGeometricAttribs(model.Attribs)) {
                            ComputeGeometricAttribs(model);
                        }

                        mRunner.SetGeometryHandler(model);
                        mGeometrySource.UpdateGeometryHandler(model);
                    }

                    model = null;

                }
                else if(aChange == Krypton.DocumentChangeType.Material) {
                    updateType = DocumentState.DocumentChangeKind.Material;

                    if(mRunner.GetModel() != null) {

                        Material.Plastic currPlastic = mMaterialSelection.Material as Material.Plastic;
                        SetDefaultPartMaterial(ref currPlastic);
                        mRunner.GetModel().Plastic = currPlastic;                            
                    }
                }
                else if(aChange == Krypton.DocumentChangeType.Inject) {

                    mRunner.GetModel().Units = mDocument.Units;
                    mRunner.GetModel().CADLengthUnit = mDocument.DisplayLengthUnits;
                    mRunner.GetModel().CADMassUnits = mDocument.DisplayMassUnits;
                    mRunner.GetModel().InjectionLocations = mDocument.GetInjectionLocations();

                    if(mGeometrySource.GetGeometryHandler() == null) {
                        mGeometrySource.UpdateGeometryHandler(mRunner.GetModel());
                    }

                    updateType = DocumentState.DocumentChangeKind.Injection;
                }
                
                if(mRunner.GetModel() != null) {
                    // Stays 0 when there are no locations; three locations give ShowProgress(3).
                    uint injectCount = 0;

                    if(mRunner.GetModel() != null && mRunner.GetModel().InjectionLocations != null) {
                        injectCount = (uint)mRunner.GetModel().InjectionLocations.Length;
                    }

                    ShowProgress(injectCount);

                    mRunner.SetDocumentName(mDocument.DocumentName);
                    // Checked a second time just before the analysis starts, so an unsupported
                    // document still aborts here.
                    if(mDocument.HasSupportedData != Krypton.UnsupportedDataReason.None) {
                        AbortUpdate();
                        return;
                    }

                    // Any nonzero result counts as failure and drops the runner's handler.
                    if(mRunner.DoAnalysis(updateType) != 0) {

                        AbortUpdate();
                        mRunner.SetGeometryHandler(null);
                    }   
                    else {
                    
                        Completed(false);
                    }
                }
            }
        }
        catch(OutOfMemoryException oo) {
            Trace.WriteLine(oo.Message, "Entry point");

            Completed(true);

            // Whether the document belongs to an assembly selects which automatic analysis setting
            // is consulted.
            bool asAssembliesOn = mDocument != null && mDocument.ParentAssembly != null;

            if(KryptonUI.IUIFactory.Settings.IsAutomaticAnalysisOn(asAssembliesOn)) {

                // Switched off only when it was on, and Completed() then runs a second time.
                KryptonUI.IUIFactory.Settings.SetAutomaticAnalysis(false);

                Completed();
            }
            WorkQueueWorker.GetInstance().ShowLowMemory();

            AbortUpdate();

            if(mRunner != null) {
                mRunner.SetGeometryHandler(null);
            }
        }
        catch(Exception e) {

            // Any other exception is logged and handled like a failed update.
            Trace.WriteLine(e.Message, "Entry point");

            AbortUpdate();

            if(mRunner != null) {
                mRunner.SetGeometryHandler(null);
            }
        }finally {

            if(holder != null) {

                holder.Dispose();
            }
        }

        // Reached after every path that did not return inside the try, including both catch
        // blocks, hence the null guard.
        if(mDocument != null && mDocument.HasSupportedData != Krypton.UnsupportedDataReason.None) {

            AbortUpdate();
        }

        // If the work queue still blocks updates for this handler, the update is restarted.
        if(WorkQueueWorker.GetInstance().AreUpdatesBlocked(this)) {

            RestartUpdate();
        }

    }
}
