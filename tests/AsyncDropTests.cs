/*
 * Drives the drop target of the "> Neue Outlook" panel by calling DragEnter, DragOver, Drop and
 * DragLeave directly on the test thread, in the order OLE's drag loop uses. Work that finishes
 * after Drop returns is awaited by pumping messages until the transfer files appear and the data
 * object has recorded EndOperation. The tests check the copy, the command file, the result and
 * effect reported back, and the status label. Further tests build an AsyncDropTarget directly, to
 * check effect choice, refusal of null data and of calls after Dispose, and window registration.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DragSource;
using Xunit;

namespace DragDrop.Tests
{
    /// <summary>
    /// Drops on "> Neue Outlook" through the target that the ole32 stand-in holds for the panel,
    /// called as OLE's drag loop calls it.
    /// </summary>
    public class AsyncDropTests : FormFixture
    {
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const uint CopyOrMove = (uint)(DragDropEffects.Copy | DragDropEffects.Move);

        /// <summary>
        /// FindTarget walks the form's controls and returns the first window with a registered
        /// target. The assertion fails the test if that window is not dropPanel.
        /// </summary>
        private IDropTarget PanelTarget()
        {
            Control window;
            IDropTarget target = DragSourceProgram.FindTarget(Form, out window);
            Assert.Same(Field<Panel>("dropPanel"), window);
            return target;
        }

        [Fact]
        public void AsyncDrop_CopiesTheFileUnderItsCleanedNameAndEndsWithCopy_OrWithNoneWhenItCannotBeRead()
        {
            OnForm(() =>
            {
                // The hex GUID prefix keeps the name unique in the shared temp folder. The ':' and
                // '?' must come back as '_', so "…Re: Angebot?.msg" is expected in the temp folder
                // as "…Re_ Angebot_.msg", with the space kept.
                string name = Guid.NewGuid().ToString("N") + "Re: Angebot?.msg";
                string copy = Path.GetTempPath() + name.Replace(':', '_').Replace('?', '_');
                var data = new AsyncHdropDataObject(SourceFile(name));
                IDropTarget target = PanelTarget();
                uint effect = CopyOrMove;

                Assert.Equal(S_OK, target.DragEnter(data, 0, new POINTL(), ref effect));
                Assert.Equal("> Neue Outlook", Field<Label>("lblDropStatus").Text);
                // DragEnter may narrow the ref effect, so it is reset before the drop.
                effect = CopyOrMove;
                Assert.Equal(S_OK, target.Drop(data, 0, new POINTL(), ref effect));
                // Drop returns before the copy is made, so messages are pumped until the .cmd file
                // exists and EndOperation has been called. The wait gives up after five seconds.
                Pump(() => File.Exists(TransferPath + Path.GetFileName(copy) + ".cmd") && data.Ended.IsSet);

                // SourceFile stores each file's own name as its content, so equal text shows the
                // copy came from this source.
                Assert.Equal(name, File.ReadAllText(copy));
                // Nothing follows the ';', which means the command carries an empty relative name.
                Assert.Equal(copy + ";", File.ReadAllText(TransferPath + Path.GetFileName(copy) + ".cmd"));
                Assert.Equal(S_OK, data.EndResult);
                Assert.Equal(DragDropEffects.Copy, data.EndEffect);
                File.Delete(copy);

                // The name lists a file that was never written. Reading its FileInfo.Length
                // throws, so the drop must end with the error label and the effect None.
                var missing = new AsyncHdropDataObject(Path.Combine(SourcePath, "missing.msg"));
                target.DragEnter(missing, 0, new POINTL(), ref effect);
                target.Drop(missing, 0, new POINTL(), ref effect);
                Pump(() => Field<Label>("lblDropStatus").Text == "Einfügefehler" && missing.Ended.IsSet);
                Assert.Equal("Einfügefehler", Field<Label>("lblDropStatus").Text);
                Assert.Equal(DragDropEffects.None, missing.EndEffect);
            });
        }

        [Fact]
        public void SourceWithoutAsyncCapability_IsRefusedAndDragLeaveResetsTheLabel()
        {
            OnForm(() =>
            {
                // HdropDataObject has no async capability, so the target shows "Nicht unterstützt"
                // and refuses the drop with E_FAIL.
                var data = new HdropDataObject(SourceFile("sync.msg"));
                IDropTarget target = PanelTarget();
                uint effect = CopyOrMove;

                target.DragEnter(data, 0, new POINTL(), ref effect);
                Assert.Equal("Nicht unterstützt", Field<Label>("lblDropStatus").Text);
                Assert.Equal(E_FAIL, target.Drop(data, 0, new POINTL(), ref effect));
                // With a condition that is never true, Pump waits the full 300 ms while handling
                // messages. Any queued work gets a chance to run before the folders are checked.
                Pump(() => false, 300);
                // The fixture empties TransferPath before each test, so an empty folder means no
                // .cmd file was written.
                Assert.Empty(Directory.GetFiles(TransferPath));
                Assert.False(File.Exists(Path.GetTempPath() + "sync.msg"));

                target.DragLeave();
                Pump(() => false, 100);
                Assert.Equal("> Neue Outlook", Field<Label>("lblDropStatus").Text);
            });
        }

        [Fact]
        public void Registration_FollowsARecreatedHandle_LeavesAnotherOwnersAlone_AndIsRevokedOnClose()
        {
            OnForm(() =>
            {
                Panel panel = Field<Panel>("dropPanel");
                // Changing BorderStyle and pumping messages exercises the recreated-handle case.
                // The lookup that follows uses the panel's current Handle.
                panel.BorderStyle = BorderStyle.Fixed3D;
                Application.DoEvents();
                IntPtr registered = DragSourceProgram.DropTargetForWindow(panel.Handle);
                Assert.NotEqual(IntPtr.Zero, registered);

                // A second target for the same panel must fail to register. Disposing it must
                // leave the first registration in place, which the pointer comparison checks.
                var second = new AsyncDropTarget(panel);
                Assert.False(second.RegisterDropTarget());
                second.Dispose();
                Assert.Equal(registered, DragSourceProgram.DropTargetForWindow(panel.Handle));

                // The handle is read before Close, because closing the shown form disposes the
                // panel.
                IntPtr handle = panel.Handle;
                Form.Close();

                Assert.Equal(IntPtr.Zero, DragSourceProgram.DropTargetForWindow(handle));
            });
        }

        [Fact]
        public void AsyncDropTarget_ChoosesAndMasksTheEffect()
        {
            // The panel is never shown, so the target is used directly without any window
            // registration.
            using (var panel = new Panel())
            using (var dropTarget = new AsyncDropTarget(panel))
            {
                var data = new HdropDataObject(SourceFile("rules.msg"));
                DragDropEffects handlerEffect = DragDropEffects.None;
                dropTarget.OnDragEnter += (sender, e) =>
                {
                    // Leaving Effect alone while handlerEffect is None tests the target's own
                    // choice: Copy before Move before Link.
                    if (handlerEffect != DragDropEffects.None)
                    {
                        e.Effect = handlerEffect;
                    }
                };
                Func<DragDropEffects, DragDropEffects> enter = allowed =>
                {
                    uint effect = (uint)allowed;
                    dropTarget.DragEnter(data, 0, new POINTL(), ref effect);
                    return (DragDropEffects)effect;
                };

                Assert.Equal(DragDropEffects.Copy, enter(DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link));
                Assert.Equal(DragDropEffects.Move, enter(DragDropEffects.Move | DragDropEffects.Link));
                Assert.Equal(DragDropEffects.Link, enter(DragDropEffects.Link));

                // A handler effect is masked by the allowed effects, so (Move|Link) & (Copy|Move)
                // gives Move. Link & (Copy|Move) gives None, and the target then falls back to its
                // own choice, which is Copy.
                handlerEffect = DragDropEffects.Move | DragDropEffects.Link;
                Assert.Equal(DragDropEffects.Move, enter(DragDropEffects.Copy | DragDropEffects.Move));
                handlerEffect = DragDropEffects.Link;
                Assert.Equal(DragDropEffects.Copy, enter(DragDropEffects.Copy | DragDropEffects.Move));
            }
        }

        [Fact]
        public void AsyncDropTarget_RefusesNullDataAndEveryCallAfterDispose()
        {
            // No using block is used here, because the calls made after Dispose are what this test
            // checks.
            var panel = new Panel();
            var dropTarget = new AsyncDropTarget(panel);
            uint effect = CopyOrMove;
            Assert.Equal(E_INVALIDARG, dropTarget.DragEnter(null, 0, new POINTL(), ref effect));
            Assert.Equal(E_INVALIDARG, dropTarget.Drop(null, 0, new POINTL(), ref effect));

            dropTarget.Dispose();

            var data = new HdropDataObject(SourceFile("late.msg"));
            Assert.Equal(E_UNEXPECTED, dropTarget.DragEnter(data, 0, new POINTL(), ref effect));
            Assert.Equal(E_UNEXPECTED, dropTarget.DragOver(0, new POINTL(), ref effect));
            Assert.Equal(E_UNEXPECTED, dropTarget.DragLeave());
            Assert.Equal(E_UNEXPECTED, dropTarget.Drop(data, 0, new POINTL(), ref effect));
            // After Dispose, the calls also clear the ref effect to zero.
            Assert.Equal(0u, effect);
            Assert.Throws<ObjectDisposedException>(() => dropTarget.RegisterDropTarget());
            panel.Dispose();
        }
    }
}
