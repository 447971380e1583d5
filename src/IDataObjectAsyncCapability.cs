using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DragDrop
{
    /// <summary>
    /// The shell's async capability of a data object: the target may extract the data on a
    /// background thread and reports the result with EndOperation.
    /// </summary>
    [ComImport]
    [Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataObjectAsyncCapability
    {
        void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool fDoOpAsync);

        void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool pfIsOpAsync);

        [PreserveSig]
        int StartOperation(IBindCtx pbcReserved);

        void InOperation([MarshalAs(UnmanagedType.Bool)] out bool pfInAsyncOp);

        void EndOperation(int hResult, IBindCtx pbcReserved, uint dwEffects);
    }
}
