using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Threading.Tasks;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace DragDrop
{
    /// <summary>
    /// OLE Drag & Drop aktiv empfangen
    /// </summary>

    using OLEDragDropEffects = System.Windows.Forms.DragDropEffects;

    /// <summary>
    /// A COM-visible IDropTarget that is registered straight with ole32. Unlike the Windows Forms
    /// drop support, it can accept data objects that use the async capability.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class AsyncDropTarget : IDropTarget, IDisposable
    {
        #region OLE Constants

        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int DRAGDROP_E_ALREADYREGISTERED = unchecked((int)0x80040101);
        private const int DRAGDROP_E_INVALIDHWND = unchecked((int)0x80040102);

        private const uint DROPEFFECT_NONE = 0;
        private const uint DROPEFFECT_COPY = 1;
        private const uint DROPEFFECT_MOVE = 2;
        private const uint DROPEFFECT_LINK = 4;

        #endregion

        #region Private Fields

        private IDataObjectAsyncCapability _asyncCapability;
        private readonly Control _control;
        private bool _isAsyncOperation = false;
        private bool _isOleInitialized = false;
        private bool _isRegistered = false;
        private bool _isDisposed = false;

        #endregion

        #region P/Invoke Declarations

        [DllImport("ole32.dll")]
        private static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget pDropTarget);

        [DllImport("ole32.dll")]
        private static extern int RevokeDragDrop(IntPtr hwnd);

        [DllImport("ole32.dll")]
        private static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        private static extern void OleUninitialize();

        #endregion

        #region Events

        /// <summary>
        /// Fired when drag enters the target area
        /// </summary>
        public event EventHandler<AsyncDragEventArgs> OnDragEnter;

        /// <summary>
        /// Fired when drag moves over the target area
        /// </summary>
        public event EventHandler<AsyncDragEventArgs> OnDragOver;

        /// <summary>
        /// Fired when drag leaves the target area
        /// </summary>
        public event EventHandler<EventArgs> OnDragLeave;

        /// <summary>
        /// Fired when data is dropped on the target
        /// </summary>
        public event EventHandler<AsyncDragEventArgs> OnDrop;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new async drop target for the specified control
        /// </summary>
        /// <param name="control">Control to register as drop target</param>
        /// <exception cref="ArgumentNullException">Thrown when control is null</exception>
        public AsyncDropTarget(Control control)
        {
            // The null check throws before anything is subscribed, so the following if is always
            // true.
            _control = control ?? throw new ArgumentNullException(nameof(control));

            // Handle-destroyed revokes the registration, and Disposed tears everything down.
            // Without these, OLE would keep a registration for a dead window.
            if (_control != null)
            {
                _control.Disposed += Control_Disposed;
                _control.HandleDestroyed += Control_HandleDestroyed;
            }

            // Try to register immediately instead of waiting for HandleCreated
            RegisterDropTarget();

            // Hooked after the first registration, which may create the handle itself. From then
            // on, each recreated handle is registered again.
            _control.HandleCreated += Control_HandleCreated;
        }

        private void Control_HandleDestroyed(object sender, EventArgs e)
        {
            UnregisterDropTarget();
        }

        private void Control_HandleCreated(object sender, EventArgs e)
        {
            RegisterDropTarget();
        }

        private void Control_Disposed(object sender, EventArgs e)
        {
            Dispose();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers the drop target with OLE
        /// </summary>
        /// <returns>True if registration succeeded</returns>
        public bool RegisterDropTarget()
        {
            // Registering after Dispose throws instead of returning false, which keeps OLE from
            // getting a target whose events will never fire.
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AsyncDropTarget));
            }

            // Repeated calls are harmless and return true without calling OleInitialize again.
            if (_isRegistered)
            {
                return true; // Already registered, treat as success
            }

            // Reading Handle forces the window handle to be created. This is why the constructor
            // can register before HandleCreated.
            if (_control == null || _control.IsDisposed || _control.Handle == IntPtr.Zero)
            {
                Debug.WriteLine("Cannot register drop target - control is invalid");
                return false;
            }

            try
            {
                // Initialize OLE with proper error handling
                int hr = _isOleInitialized ? S_OK : OleInitialize(IntPtr.Zero);
                // S_FALSE means OLE was already initialized on this thread. It still counts as a
                // reference that must be balanced by OleUninitialize in Dispose. A later
                // registration of a recreated handle adds no further reference.
                _isOleInitialized = (hr == S_OK || hr == S_FALSE);
                if (!_isOleInitialized)
                {
                    Debug.WriteLine($"OLE Initialize failed: 0x{hr:X8}");
                    return false;
                }

                // Try to register
                int result = RegisterDragDrop(_control.Handle, this);

                switch (result)
                {
                    case S_OK:
                        _isRegistered = true;
                        Debug.WriteLine("Async drop target registered successfully");
                        return true;

                    // Another target already owns this window. This one gets no callbacks, and
                    // that registration stays its owner's to revoke.
                    case DRAGDROP_E_ALREADYREGISTERED:
                        Debug.WriteLine("Drop target already registered for this window");
                        return false;

                    case DRAGDROP_E_INVALIDHWND:
                        Debug.WriteLine("Invalid window handle - ensure window is fully created");
                        return false;

                    default:
                        Debug.WriteLine($"RegisterDragDrop failed: 0x{result:X8}");
                        return false;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error registering drop target: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unregisters the drop target from OLE
        /// </summary>
        public void UnregisterDropTarget()
        {
            // Only revokes what this instance registered. A disposed control has no handle left to
            // revoke.
            if (!_isRegistered || _control == null || _control.IsDisposed)
                return;

            try
            {
                if (_control.Handle != IntPtr.Zero)
                {
                    RevokeDragDrop(_control.Handle);
                    // The flag is cleared only after a revoke was attempted on a live handle. If
                    // the handle is zero, the flag stays set.
                    _isRegistered = false;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error unregistering drop target: {ex.Message}");
            }
        }

        #endregion

        #region IDropTarget Implementation

        /// <summary>
        /// Called when drag enters the target area
        /// </summary>
        public int DragEnter(IDataObject pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect)
        {
            // After Dispose, every callback refuses the drag with no effect.
            if (_isDisposed)
            {
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }

            if (pDataObj == null)
            {
                pdwEffect = DROPEFFECT_NONE;
                return E_INVALIDARG;
            }

            try
            {
                // Clean up any existing async capability reference
                if (_asyncCapability != null)
                {
                    // Drops the reference from a previous drag that ended without DragLeave or
                    // Drop.
                    _asyncCapability = null;
                }

                // Check for async support
                _asyncCapability = pDataObj as IDataObjectAsyncCapability;
                if (_asyncCapability != null)
                {
                    // The async mode reported by the source decides whether Drop can hand the work
                    // off to a background task.
                    _asyncCapability.GetAsyncMode(out _isAsyncOperation);

                    if (_isAsyncOperation)
                    {
                        _asyncCapability.SetAsyncMode(true);
                        Debug.WriteLine("Async drag operation detected");
                    }
                }

                // Determine drop effect
                OLEDragDropEffects allowedEffects = (OLEDragDropEffects)pdwEffect;
                // pdwEffect comes in as the effects the source allows and goes out as the one
                // chosen. Example: allowed Copy|Move gives Copy.
                OLEDragDropEffects preferredEffect = GetPreferredEffect(allowedEffects);

                // Fire event
                var args = new AsyncDragEventArgs(pDataObj, grfKeyState, pt.x, pt.y, preferredEffect, allowedEffects);
                OnDragEnter?.Invoke(this, args);

                // Return the effect
                pdwEffect = (uint)ValidateEffect(args.Effect, allowedEffects, preferredEffect);

                return S_OK;
            }
            catch (COMException comEx)
            {
                Debug.WriteLine($"COM Error in DragEnter: {comEx.Message}");
                pdwEffect = DROPEFFECT_NONE;
                return comEx.ErrorCode;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DragEnter error: {ex.Message}");
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }
        }

        /// <summary>
        /// Called when drag moves over the target area
        /// </summary>
        public int DragOver(uint grfKeyState, POINTL pt, ref uint pdwEffect)
        {
            if (_isDisposed)
            {
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }

            try
            {
                OLEDragDropEffects allowedEffects = (OLEDragDropEffects)pdwEffect;
                OLEDragDropEffects preferredEffect = GetPreferredEffect(allowedEffects);

                // OLE passes no data object to DragOver, so handlers always see Data as null here.
                var args = new AsyncDragEventArgs(null, grfKeyState, pt.x, pt.y, preferredEffect, allowedEffects);
                OnDragOver?.Invoke(this, args);

                // Return the effect
                pdwEffect = (uint)ValidateEffect(args.Effect, allowedEffects, preferredEffect);

                return S_OK;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DragOver error: {ex.Message}");
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }
        }

        /// <summary>
        /// Called when drag leaves the target area
        /// </summary>
        public int DragLeave()
        {
            if (_isDisposed)
            {
                return E_UNEXPECTED;
            }

            try
            {
                OnDragLeave?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DragLeave error: {ex.Message}");
            }

            // Clean up async operation. Only a started operation is ended; DragLeave never
            // follows a Drop, so normally none is.
            if (_isAsyncOperation && _asyncCapability != null)
            {
                try
                {
                    bool inOperation;
                    _asyncCapability.InOperation(out inOperation);
                    if (inOperation)
                        _asyncCapability.EndOperation(S_OK, null, DROPEFFECT_NONE);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error ending async operation in DragLeave: {ex.Message}");
                }
            }

            // Clean up references
            _asyncCapability = null;
            // Resets per-drag state, so the next DragEnter starts clean.
            _isAsyncOperation = false;

            return S_OK;
        }

        /// <summary>
        /// Called when data is dropped on the target
        /// </summary>
        public int Drop(IDataObject pDataObj, uint grfKeyState, POINTL pt, ref uint pdwEffect)
        {
            if (_isDisposed)
            {
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }

            if (pDataObj == null)
            {
                pdwEffect = DROPEFFECT_NONE;
                return E_INVALIDARG;
            }

            try
            {
                // Start async operation if needed
                if (_isAsyncOperation && _asyncCapability != null)
                {
                    int result = _asyncCapability.StartOperation(null);
                    if (result != S_OK)
                    {
                        Debug.WriteLine($"Failed to start async operation: 0x{result:X8}");
                        return result;
                    }

                    // The capability is captured in a local because DragLeave or the next
                    // DragEnter may clear the field while the task is still running.
                    var localAsyncCapability = _asyncCapability;
                    OLEDragDropEffects allowedEffects = (OLEDragDropEffects)pdwEffect;
                    OLEDragDropEffects preferredEffect = GetPreferredEffect(allowedEffects);
                    var args = new AsyncDragEventArgs(pDataObj, grfKeyState, pt.x, pt.y, preferredEffect, allowedEffects);

                    // Returning right away frees the source's UI thread. OnDrop then runs on a
                    // thread-pool thread, so handlers must marshal any UI access.
                    Task.Run(() => HandleOnAsyncDrop(localAsyncCapability, args));
                    return S_OK;
                }

                // Synchronous drops are rejected, and pdwEffect keeps the value passed in.
                return E_FAIL;
            }
            catch (COMException comEx)
            {
                Debug.WriteLine($"COM Error in Drop: {comEx.Message}");
                pdwEffect = DROPEFFECT_NONE;
                return comEx.ErrorCode;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Drop error: {ex.Message}");
                pdwEffect = DROPEFFECT_NONE;
                return E_UNEXPECTED;
            }
        }

        private void HandleOnAsyncDrop(IDataObjectAsyncCapability asyncCapability, AsyncDragEventArgs args)
        {
            try
            {
                OnDrop?.Invoke(this, args);
                // EndOperation must be called exactly once per started operation. The handler's
                // Effect is reported back to the source.
                asyncCapability?.EndOperation(S_OK, null, (uint)args.Effect);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Async drop error: {ex.Message}");
                // If OnDrop throws, the source still gets an end call, this time with failure and
                // no effect.
                asyncCapability?.EndOperation(E_FAIL, null, DROPEFFECT_NONE);
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Order of preference: Copy, then Move, then Link. Example: Move|Link gives Move.
        /// </summary>
        private static OLEDragDropEffects GetPreferredEffect(OLEDragDropEffects allowedEffects)
        {
            // Prefer copy over move for file operations
            if ((allowedEffects & OLEDragDropEffects.Copy) != 0) return OLEDragDropEffects.Copy;
            if ((allowedEffects & OLEDragDropEffects.Move) != 0) return OLEDragDropEffects.Move;
            if ((allowedEffects & OLEDragDropEffects.Link) != 0) return OLEDragDropEffects.Link;
            return OLEDragDropEffects.None;
        }

        private static OLEDragDropEffects ValidateEffect(OLEDragDropEffects effect,
            OLEDragDropEffects allowedEffects, OLEDragDropEffects fallbackEffect)
        {
            // Example: handler Move, allowed Copy gives None, so the fallback Copy is used if it
            // is allowed.
            var validEffect = effect & allowedEffects;
            if (validEffect == OLEDragDropEffects.None)
            {
                validEffect = (fallbackEffect & allowedEffects) != 0 ? fallbackEffect : OLEDragDropEffects.None;
            }
            return validEffect;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes the drop target and releases resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose method for proper disposal pattern
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a double dispose from the Control_Disposed path and the owner's
            // explicit Dispose.
            if (_isDisposed)
                return;

            // Events of the managed control are only touched on the disposing path. Control
            // objects may already be finalized when this runs from the finalizer.
            if (disposing)
            {
                // Unsubscribe from Control events
                if (_control != null)
                {
                    _control.Disposed -= Control_Disposed;
                    _control.HandleDestroyed -= Control_HandleDestroyed;
                    _control.HandleCreated -= Control_HandleCreated;
                }
            }

            // Unregister drop target
            UnregisterDropTarget();

            // Clean up references
            _asyncCapability = null;

            // Uninitialize OLE
            if (_isOleInitialized)
            {
                // Balances the single OleInitialize call made in RegisterDropTarget.
                OleUninitialize();
                _isOleInitialized = false;
            }

            _isDisposed = true;
        }

        /// <summary>
        /// Finalizer to ensure proper cleanup
        /// </summary>
        ~AsyncDropTarget()
        {
            Dispose(false);
        }

        #endregion
    }
}
