// Stand-in for the new mail client and for OLE's drag loop, which this machine lacks. It runs
// DragDrop's own entry point in this process, finds the drop target that the ole32 stand-in
// holds for one of the program's windows, and drags each file named on the command line onto
// it on the program's UI thread, as OLE would. With --no-async the source has no async
// capability.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DragDrop;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using IDropTarget = DragDrop.IDropTarget;

namespace DragSource
{
    /// <summary>
    /// A data object that offers CF_HDROP of one file.
    /// </summary>
    public class HdropDataObject : IDataObject
    {
        private const short CF_HDROP = 15;
        private const int S_OK = 0;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int DropFilesSize = 20;

        private readonly string _path;

        public HdropDataObject(string path)
        {
            _path = Path.GetFullPath(path);
        }

        public int QueryGetData(ref FORMATETC format)
        {
            return format.cfFormat == CF_HDROP && (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? S_OK : DV_E_FORMATETC;
        }

        /// <summary>
        /// A fresh HGLOBAL each call, freed by the receiver with ReleaseStgMedium: a DROPFILES
        /// header (pFiles, pt, fNC, fWide) and the wide name list, ending in an empty name.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            Marshal.ThrowExceptionForHR(QueryGetData(ref format));
            byte[] names = Encoding.Unicode.GetBytes(_path + "\0\0");
            IntPtr block = Marshal.AllocHGlobal(DropFilesSize + names.Length);
            for (int offset = 0; offset < DropFilesSize; offset += 4)
            {
                Marshal.WriteInt32(block, offset, 0);
            }
            Marshal.WriteInt32(block, 0, DropFilesSize);
            Marshal.WriteInt32(block, 16, 1);
            Marshal.Copy(names, 0, block + DropFilesSize, names.Length);
            medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = block };
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) { throw new NotImplementedException(); }
        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) { throw new NotImplementedException(); }
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) { throw new NotImplementedException(); }
        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) { throw new NotImplementedException(); }
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection) { throw new NotImplementedException(); }
        public void DUnadvise(int connection) { throw new NotImplementedException(); }
        public int EnumDAdvise(out IEnumSTATDATA enumAdvise) { throw new NotImplementedException(); }
    }

    /// <summary>
    /// The same data with the async capability; StartOperation and EndOperation are recorded.
    /// </summary>
    public class AsyncHdropDataObject : HdropDataObject, IDataObjectAsyncCapability
    {
        public bool Started;
        public int EndResult;
        public DragDropEffects EndEffect;
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

        public AsyncHdropDataObject(string path) : base(path)
        {
        }

        public void SetAsyncMode(bool fDoOpAsync)
        {
        }

        public void GetAsyncMode(out bool pfIsOpAsync)
        {
            pfIsOpAsync = true;
        }

        public int StartOperation(IBindCtx pbcReserved)
        {
            Started = true;
            return 0;
        }

        public void InOperation(out bool pfInAsyncOp) { pfInAsyncOp = Started && !Ended.IsSet; }

        public void EndOperation(int hResult, IBindCtx pbcReserved, uint dwEffects)
        {
            EndResult = hResult;
            EndEffect = (DragDropEffects)dwEffects;
            Ended.Set();
        }
    }

    public static class DragSourceProgram
    {
        [DllImport("ole32.dll")]
        public static extern IntPtr DropTargetForWindow(IntPtr hwnd);

        /// <summary>
        /// The target that the ole32 stand-in holds for control or one of its children, found by
        /// window as OLE finds it; null when there is none. Runs on the control's UI thread.
        /// </summary>
        public static IDropTarget FindTarget(Control control, out Control window)
        {
            window = control;
            IntPtr target = DropTargetForWindow(control.Handle);
            if (target != IntPtr.Zero)
            {
                return (IDropTarget)Marshal.GetObjectForIUnknown(target);
            }
            foreach (Control child in control.Controls)
            {
                IDropTarget found = FindTarget(child, out window);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static int Main(string[] args)
        {
            bool noAsync = args.Contains("--no-async");
            var program = new Thread(() => typeof(frmDrop).Assembly.EntryPoint.Invoke(null, null));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();

            Form form = null;
            Control window = null;
            IDropTarget target = null;
            for (int tries = 0; target == null && tries < 300 && program.IsAlive; tries++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (form != null && form.IsHandleCreated)
                {
                    form.Invoke(new Action(() => target = FindTarget(form, out window)));
                }
            }
            if (target == null)
            {
                Console.WriteLine("No drop target registered");
                return 1;
            }

            foreach (string file in args.Where(arg => arg != "--no-async"))
            {
                Console.WriteLine(file);
                HdropDataObject data = noAsync ? new HdropDataObject(file) : new AsyncHdropDataObject(file);
                form.Invoke(new Action(() =>
                {
                    var screen = window.PointToScreen(new System.Drawing.Point(window.Width / 2, window.Height / 2));
                    var pt = new POINTL { x = screen.X, y = screen.Y };
                    uint effect = (uint)(DragDropEffects.Copy | DragDropEffects.Move);
                    Console.WriteLine("DragEnter 0x{0:X8} {1}", target.DragEnter(data, 0, pt, ref effect), (DragDropEffects)effect);
                    effect = (uint)(DragDropEffects.Copy | DragDropEffects.Move);
                    Console.WriteLine("DragOver 0x{0:X8} {1}", target.DragOver(0, pt, ref effect), (DragDropEffects)effect);
                    // OLE drops only while the target accepts an effect; else the drag leaves.
                    if (effect == 0)
                    {
                        Console.WriteLine("DragLeave 0x{0:X8}", target.DragLeave());
                        return;
                    }
                    Console.WriteLine("Drop 0x{0:X8} {1}", target.Drop(data, 0, pt, ref effect), (DragDropEffects)effect);
                }));

                var asyncData = data as AsyncHdropDataObject;
                if (asyncData != null && asyncData.Started)
                {
                    asyncData.Ended.Wait(TimeSpan.FromSeconds(30));
                    Console.WriteLine("EndOperation 0x{0:X8} {1}", asyncData.EndResult, asyncData.EndEffect);
                }
            }

            form.Invoke(new Action(form.Close));
            program.Join();
            return 0;
        }
    }
}
