/*
 * Carries one drag callback's details to event handlers. The data object, key state, point and
 * allowed effects are fixed at construction, and only Effect can be changed afterwards.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace DragDrop
{
    using OLEDragDropEffects = System.Windows.Forms.DragDropEffects;

    public class AsyncDragEventArgs : EventArgs
    {
        public IDataObject Data { get; }
        /// <summary>
        /// Handlers write this value. AsyncDropTarget then masks it with AllowedEffects before
        /// passing it back to OLE.
        /// </summary>
        public OLEDragDropEffects Effect { get; set; }
        public uint KeyState { get; }
        public int X { get; }
        public int Y { get; }
        public OLEDragDropEffects AllowedEffects { get; }

        public AsyncDragEventArgs(IDataObject data, uint keyState, int x, int y,
            OLEDragDropEffects effect, OLEDragDropEffects allowedEffects = OLEDragDropEffects.All)
        {
            Data = data;
            KeyState = keyState;
            X = x;
            Y = y;
            Effect = effect;
            AllowedEffects = allowedEffects;
        }
    }
}
