/*
 * Declares the OLE drop-target COM interface, whose methods return HRESULTs directly, and the
 * POINTL screen point that each drag call receives.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DragDrop
{
    /// <summary>
    /// The OLE drop target interface that RegisterDragDrop takes.
    /// </summary>
    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropTarget
    {
        /// <summary>
        /// pdwEffect comes in holding the effects the source allows and goes back holding the one
        /// effect the target accepts.
        /// </summary>
        [PreserveSig]
        int DragEnter(IDataObject pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect);

        /// <summary>
        /// Setting pdwEffect to zero refuses the drop, so the source then calls DragLeave instead
        /// of Drop.
        /// </summary>
        [PreserveSig]
        int DragOver(uint grfKeyState, POINTL pt, ref uint pdwEffect);

        [PreserveSig]
        int DragLeave();

        [PreserveSig]
        int Drop(IDataObject pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect);
    }

    /// <summary>
    /// Cursor position in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int x;
        public int y;
    }
}
