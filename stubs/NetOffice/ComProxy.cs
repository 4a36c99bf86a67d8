// Stand-in for NetOffice's COM proxy base: holds one Word COM object, reached through late binding
// (dynamic), and releases it on Dispose.
using System.Runtime.InteropServices;

namespace NetOffice;

public abstract class ComProxy : IDisposable
{
    private protected ComProxy(object comObject)
    {
        Com = comObject;
    }

    /// <summary>The Word object; members are called through IDispatch.</summary>
    private protected dynamic Com { get; }

    public bool IsDisposed { get; private set; }

    /// <summary>Releases the COM object at once (its reference count drops to zero).</summary>
    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        if (Marshal.IsComObject(Com))
        {
            Marshal.FinalReleaseComObject(Com);
        }
    }
}
