// Stand-in for the Material library (not available): holds a part's selected material and reports changes.
using System;
using System.Threading;

namespace Material
{
    public class MaterialSelector
    {
        private IMaterial mMaterial;
        private int mSuppressCount;

        /// <summary>Raised (sender = this selector) when Material is set to another value, unless suppressed.</summary>
        public event EventHandler<MaterialChangedEventArgs> MaterialChanged;

        public IMaterial Material
        {
            get { return mMaterial; }
            set
            {
                bool changed = !ReferenceEquals(mMaterial, value);
                mMaterial = value;
                if (changed && Volatile.Read(ref mSuppressCount) == 0)
                    MaterialChanged?.Invoke(this, new MaterialChangedEventArgs(value));
            }
        }

        /// <summary>While an instance is alive (not disposed), setting Material raises no MaterialChanged. Nests.</summary>
        public class SuppressUpdatesTemporarily : IDisposable
        {
            private MaterialSelector mSelector;

            public SuppressUpdatesTemporarily(MaterialSelector selector)
            {
                if (selector == null)
                    throw new ArgumentNullException(nameof(selector));
                mSelector = selector;
                Interlocked.Increment(ref mSelector.mSuppressCount);
            }

            public void Dispose()
            {
                MaterialSelector selector = Interlocked.Exchange(ref mSelector, null);
                if (selector != null)
                    Interlocked.Decrement(ref selector.mSuppressCount);
            }
        }
    }
}
