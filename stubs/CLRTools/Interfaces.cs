// Stand-in for the CLRTools library (not available): shared interfaces.
using System;

namespace CLRTools
{
    /// <summary>A disposable object that tells whether it was disposed and announces it afterwards.</summary>
    public interface IDisposableEx : IDisposable
    {
        bool Disposed { get; }

        /// <summary>Raised by the implementer once disposal has finished.</summary>
        event EventHandler PostDisposed;
    }

    /// <summary>A passive description of a menu item the host shows; the host invokes <see cref="Click"/>.</summary>
    public interface IExternalMenuItem
    {
        Uri Icon { get; }

        string Text { get; }

        bool Enabled { get; }

        EventHandler Click { get; }

        bool SaveMenuItem { get; }
    }
}
