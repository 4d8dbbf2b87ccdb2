/*
 * Wraps another IDataProvider in a hidden window so that calls arriving on any thread run on the
 * thread that created this form. Each member uses the same pattern. If InvokeRequired is true, the
 * call is packed in a lambda and run synchronously through Invoke, and the result is read back
 * from a captured local. Otherwise the call goes straight to the wrapped provider. The constructor
 * must run on a thread with a message loop, because Invoke blocks until that loop services the
 * call. Disposal is also routed to that thread, and it disposes the wrapped provider too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Geometry;
using Krypton;
using Material;

namespace App.Analysis
{
    /// <summary>
    /// Invisible form that wraps a data provider so that every call made from another
    /// thread is marshalled back onto the UI thread that owns this form.
    /// </summary>
    internal class HiddenProxyForm : Form, IDataProvider, IDisposable
    {
        /// <summary>
        /// The wrapped provider, which this proxy owns: DisposeCore disposes it and sets the field
        /// to null. Members that check for null then return null rather than forwarding.
        /// </summary>
        private IDataProvider mProvider;
        /// <summary>
        /// Designer container, disposed only on the disposing path of DisposeCore.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// The thread that runs this constructor owns the window handle, and every marshalled call
        /// will execute on it.
        /// </summary>
        public HiddenProxyForm(IDataProvider aProvider)
        {
            InitializeComponent();
            mProvider = aProvider;
            // Show forces the window handle to be created on the current thread. Without a handle,
            // InvokeRequired cannot tell which thread owns the form and reports false, so every
            // call would run directly on the caller's thread.
            base.Show();
            // Hidden right away. Together with zero opacity, no taskbar entry and a zero-height
            // client area from InitializeComponent, the window is never seen.
            this.Hide();
        }

        /// <summary>
        /// The wrapped provider.
        /// </summary>
        public IDataProvider Provider
        {
            // Returns the field directly with no marshalling, so the provider it gives back is not
            // protected by the proxy's thread switching.
            get { return mProvider; }
        }

        public object Document
        {
            get
            {
                // The initial null only satisfies definite assignment. Invoke is synchronous, so
                // by the time it returns the lambda has written result. If the provider throws
                // inside the lambda, Invoke rethrows on the calling thread and this value is never
                // returned.
                object result = null;
                if (this.InvokeRequired)
                {
                    // The null test sits inside the lambda, so the field is read on the owning
                    // thread at the moment the call actually runs. After disposal, Document yields
                    // null instead of forwarding.
                    this.Invoke(new MethodInvoker(() => result = mProvider != null ? mProvider.Document : null));
                }
                else
                {
                    result = mProvider != null ? mProvider.Document : null;
                }
                return result;
            }
        }

        public string DocumentName
        {
            get
            {
                string result = null;
                if (this.InvokeRequired)
                {
                    // Unlike Document, this forwards without a null test, so it relies on
                    // mProvider still being set.
                    this.Invoke(new MethodInvoker(() => result = mProvider.DocumentName));
                }
                else
                {
                    result = mProvider.DocumentName;
                }
                return result;
            }
        }

        public string CTMFileName
        {
            get
            {
                string result = null;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.CTMFileName));
                }
                else
                {
                    result = mProvider.CTMFileName;
                }
                return result;
            }
        }

        public UnsupportedDataReason HasSupportedData
        {
            get
            {
                // NO_REASON is returned only if it is what the provider reports. On a normal
                // return, the lambda or the direct call has always overwritten it.
                UnsupportedDataReason result = UnsupportedDataReason.NO_REASON;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.HasSupportedData));
                }
                else
                {
                    result = mProvider.HasSupportedData;
                }
                return result;
            }
        }

        public UnitLengthType Units
        {
            get
            {
                UnitLengthType result = UnitLengthType.Millimetres;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.Units));
                }
                else
                {
                    result = mProvider.Units;
                }
                return result;
            }
        }

        public UnitLengthType DisplayLengthUnits
        {
            get
            {
                UnitLengthType result = UnitLengthType.Millimetres;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.DisplayLengthUnits));
                }
                else
                {
                    result = mProvider.DisplayLengthUnits;
                }
                return result;
            }
        }

        public UnitMassType DisplayMassUnits
        {
            get
            {
                // default(UnitMassType) is the enum's zero value and serves only as the initial
                // assignment.
                UnitMassType result = default(UnitMassType);
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.DisplayMassUnits));
                }
                else
                {
                    result = mProvider.DisplayMassUnits;
                }
                return result;
            }
        }

        /// <summary>
        /// aModel is captured and handed to the provider unchanged, so whatever the provider fills
        /// in is on the caller's object once this returns.
        /// </summary>
        public bool GetGeometricAttribs(GeometricAttribs aModel)
        {
            bool result = false;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetGeometricAttribs(aModel)));
            }
            else
            {
                result = mProvider.GetGeometricAttribs(aModel);
            }
            return result;
        }

        public bool GetFacets(FacetedRep aFacetRep)
        {
            bool result = false;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetFacets(aFacetRep)));
            }
            else
            {
                result = mProvider.GetFacets(aFacetRep);
            }
            return result;
        }

        public string GetMaterial()
        {
            // Starts as string.Empty rather than null, but it is replaced by the provider's return
            // value on both paths.
            string result = string.Empty;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetMaterial()));
            }
            else
            {
                result = mProvider.GetMaterial();
            }
            return result;
        }

        public void SetMaterial(string aId)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => mProvider.SetMaterial(aId)));
                // The early return keeps the setter from running a second time on the caller's
                // thread after the marshalled call.
                return;
            }
            mProvider.SetMaterial(aId);
        }

        public void SetMaterialMapping(string aId)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => mProvider.SetMaterialMapping(aId)));
                return;
            }
            mProvider.SetMaterialMapping(aId);
        }

        public void ResetMaterialMapping()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => mProvider.ResetMaterialMapping()));
                return;
            }
            mProvider.ResetMaterialMapping();
        }

        public void LoadMaterialMapping(string aFileName)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => mProvider.LoadMaterialMapping(aFileName)));
                return;
            }
            mProvider.LoadMaterialMapping(aFileName);
        }

        public IHighlighter GetHighlighter(bool aQuery, bool aCreate)
        {
            IHighlighter result = null;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetHighlighter(aQuery, aCreate)));
            }
            else
            {
                result = mProvider.GetHighlighter(aQuery, aCreate);
            }
            return result;
        }

        /// <summary>
        /// The tuple and its four Vertex arrays are the provider's own objects, returned as-is
        /// without copying.
        /// </summary>
        public Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> GetInjectionLocations()
        {
            Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> result = null;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetInjectionLocations()));
            }
            else
            {
                result = mProvider.GetInjectionLocations();
            }
            return result;
        }

        /// <summary>
        /// The handle value is passed through untouched to the provider on the owning thread.
        /// </summary>
        public void CloseKrypton(IntPtr aHandle)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => mProvider.CloseKrypton(aHandle)));
                return;
            }
            mProvider.CloseKrypton(aHandle);
        }

        public IInjectionLocationInteractor GetInjectionLocationInteractor()
        {
            IInjectionLocationInteractor result = null;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetInjectionLocationInteractor()));
            }
            else
            {
                result = mProvider.GetInjectionLocationInteractor();
            }
            return result;
        }

        public IMaterial GetCustomMaterial()
        {
            IMaterial result = null;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetCustomMaterial()));
            }
            else
            {
                result = mProvider.GetCustomMaterial();
            }
            return result;
        }

        public Color PartColour
        {
            get
            {
                Color result = Color.Empty;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.PartColour));
                }
                else
                {
                    result = mProvider.PartColour;
                }
                return result;
            }
        }

        public ITransactionManager GetTransactionManager()
        {
            // Checked before marshalling, so a disposed proxy returns null without posting any
            // work to the owning thread. The same guard appears in ParentAssembly,
            // PullDirectionLocation, PullDirectionVector and OriginalModelTriangles.
            if (mProvider == null)
            {
                return null;
            }
            ITransactionManager result = null;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => result = mProvider.GetTransactionManager()));
            }
            else
            {
                result = mProvider.GetTransactionManager();
            }
            return result;
        }

        public IAssembly ParentAssembly
        {
            get
            {
                if (mProvider == null)
                {
                    return null;
                }
                IAssembly result = null;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.ParentAssembly));
                }
                else
                {
                    result = mProvider.ParentAssembly;
                }
                return result;
            }
        }

        public Vertex PullDirectionLocation
        {
            get
            {
                if (mProvider == null)
                {
                    return null;
                }
                // Vertex is a reference type here, so null doubles as the initial value and the
                // disposed-proxy answer.
                Vertex result = null;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.PullDirectionLocation));
                }
                else
                {
                    result = mProvider.PullDirectionLocation;
                }
                return result;
            }
        }

        public Vertex PullDirectionVector
        {
            get
            {
                if (mProvider == null)
                {
                    return null;
                }
                Vertex result = null;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.PullDirectionVector));
                }
                else
                {
                    result = mProvider.PullDirectionVector;
                }
                return result;
            }
        }

        /// <summary>
        /// The list is the provider's, not a copy. Reading it later from another thread is not
        /// routed through this form.
        /// </summary>
        public IList<Triangle> OriginalModelTriangles
        {
            get
            {
                if (mProvider == null)
                {
                    return null;
                }
                IList<Triangle> result = null;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => result = mProvider.OriginalModelTriangles));
                }
                else
                {
                    result = mProvider.OriginalModelTriangles;
                }
                return result;
            }
        }

        /// <summary>
        /// Order matters. The provider is disposed and nulled first, so the null-guarded members
        /// stop forwarding. Components follow, and only on the disposing path. base.Dispose runs
        /// last because it destroys the window handle that Invoke depends on.
        /// </summary>
        private void DisposeCore(bool aDisposing)
        {
            if (mProvider != null)
            {
                // Disposing here means the proxy ends the provider's lifetime; callers must not
                // keep using the provider obtained from Provider afterwards.
                mProvider.Dispose();
                mProvider = null;
            }
            if (aDisposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(aDisposing);
        }

        /// <summary>
        /// Disposal is marshalled like every other call, so the provider's teardown and the
        /// destruction of the window happen on the thread that created them.
        /// </summary>
        protected override void Dispose(bool aDisposing)
        {
            if (this.InvokeRequired)
            {
                // The early return below keeps DisposeCore from running twice, once marshalled and
                // once on the caller's thread.
                this.Invoke(new MethodInvoker(() => DisposeCore(aDisposing)));
                return;
            }
            DisposeCore(aDisposing);
        }

        /// <summary>
        /// Sets up a window that cannot be seen: zero client height, zero opacity, no icon, no
        /// taskbar entry and no minimise or maximise boxes. This lets the constructor's Show create
        /// a handle without anything flashing on screen.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(208, 0);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = StringResources.DecryptString(1443);
            this.Opacity = 0D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = StringResources.DecryptString(1443);
            this.ResumeLayout(false);
        }
    }
}
