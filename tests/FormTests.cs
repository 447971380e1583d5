/*
 * Runs frmDrop on the test thread as the program does: create, show, pump messages, then close and
 * dispose. Each test starts with TransferPath deleted, which the form's start-up recreates, and
 * gets its own source folder under the temp path. Helpers read private fields by reflection, write
 * source files whose content is their own name, and pump messages until a condition holds or time
 * runs out. Tests run one at a time because they share TransferPath and the temp folder. FormTests
 * raises DragDrop on the classic panel through reflection and writes the host's position file to
 * check how the form follows the host.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragDrop.Tests
{
    /// <summary>
    /// A frmDrop as the program runs it: created, shown, Load run.
    /// </summary>
    public abstract class FormFixture : IDisposable
    {
        protected readonly string TransferPath;
        /// <summary>
        /// xUnit creates a new fixture for each test, so every test gets a fresh folder.
        /// </summary>
        protected readonly string SourcePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected frmDrop Form;

        protected FormFixture()
        {
            // This path is built from the same setting and base directory as Af.App_Init. Deleting
            // it means any file found later was written by the test's own form.
            TransferPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["TransferPath"]) + Path.DirectorySeparatorChar;
            if (Directory.Exists(TransferPath))
            {
                Directory.Delete(TransferPath, true);
            }
            Directory.CreateDirectory(SourcePath);
        }

        public void Dispose()
        {
            // Only the source folder is removed here. Tests delete their own copies in the temp
            // folder.
            Directory.Delete(SourcePath, true);
        }

        /// <summary>
        /// Shows a frmDrop as the program does and runs the test on it, then closes it on this
        /// thread as the program closes it, which revokes its OLE registration.
        /// </summary>
        protected void OnForm(Action test)
        {
            Form = new frmDrop();
            Form.Show();
            Application.DoEvents();
            try
            {
                test();
            }
            finally
            {
                // A test may already have closed the form, for example through the classic-mail
                // quit, a stale stamp or an explicit Close. Close on a disposed form would throw.
                if (!Form.IsDisposed)
                {
                    Form.Close();
                }
                Form.Dispose();
            }
        }

        protected T Field<T>(string name)
        {
            // GetField returns null for an unknown name, so a wrong field name fails with
            // NullReferenceException.
            return (T)typeof(frmDrop).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        protected string SourceFile(string name)
        {
            string path = Path.Combine(SourcePath, name);
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// A timeout does not fail the test; callers assert afterwards. With done always false,
        /// Pump is a fixed wait that keeps handling messages.
        /// </summary>
        protected static void Pump(Func<bool> done, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    public class FormTests : FormFixture
    {
        private DragEventArgs DropOnDateien(DataObject data)
        {
            var args = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Copy);
            // OnDragDrop is protected, so it is invoked through reflection to raise DragDrop on
            // dropPanelClassic without OLE.
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Field<Panel>("dropPanelClassic"), new object[] { args });
            return args;
        }

        private void WriteZuordnung(DateTime stamp, string rest)
        {
            // The stamp has millisecond precision and is followed by the position fields. For
            // example, ";123;45;…" asks for x 123 and y 45.
            File.WriteAllText(TransferPath + "Zuordnung.txt", stamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + rest);
        }

        [Fact]
        public void Start_ShowsBothPanelsAndCreatesTheTransferFolder()
        {
            OnForm(() =>
            {
                Assert.Equal("> Dateien", Field<Label>("lblDropStatusClassic").Text);
                Assert.Equal("> Neue Outlook", Field<Label>("lblDropStatus").Text);
                Assert.True(Form.TopMost);
                Assert.True(Directory.Exists(TransferPath));
            });
        }

        [Fact]
        public void FilesOnDateien_AreCopiedUnderCleanedNamesAndAnnounced()
        {
            OnForm(() =>
            {
                string id = Guid.NewGuid().ToString("N");
                // The GUID holds no '_', so in the loop below, replacing '_' with ':' turns the
                // cleaned name back into the original name stored as content.
                DropOnDateien(new DataObject("FileDrop", new[] { SourceFile(id + "a:b.txt"), SourceFile(id + "plain.txt") }));

                foreach (string name in new[] { id + "a_b.txt", id + "plain.txt" })
                {
                    string copy = Path.GetTempPath() + name;
                    Assert.Equal(name.Replace('_', ':'), File.ReadAllText(copy));
                    Assert.Equal(copy + ";", File.ReadAllText(TransferPath + name + ".cmd"));
                    File.Delete(copy);
                }
            });
        }

        [Fact]
        public void OtherDataOnDateien_IsRefused_AndAClassicMailQuits()
        {
            OnForm(() =>
            {
                Assert.Equal(DragDropEffects.None, DropOnDateien(new DataObject(DataFormats.Text, "text")).Effect);
                Assert.Empty(Directory.GetFiles(TransferPath));

                // FileGroupDescriptor data must set the label, write OLClassic.txt and close the
                // form.
                DropOnDateien(new DataObject("FileGroupDescriptor", new MemoryStream(new byte[4])));
                Assert.Equal("Outlook Classic geht nicht", Field<Label>("lblDropStatusClassic").Text);
                Assert.True(File.Exists(TransferPath + "OLClassic.txt"));
                Pump(() => Form.IsDisposed);
                Assert.True(Form.IsDisposed);
            });
        }

        [Fact]
        public void FollowingTheHost_MovesOnAFreshStamp_IgnoresAShortFile_QuitsOnAStaleStamp()
        {
            OnForm(() =>
            {
                var start = Form.Location;

                // A fresh stamp in the short form must neither move nor close the form within 600
                // ms.
                WriteZuordnung(DateTime.Now, ";123;45;");
                Pump(() => Form.IsDisposed, 600);
                Assert.Equal(start, Form.Location);

                WriteZuordnung(DateTime.Now, ";123;45;;;;;;;;");
                Pump(() => Form.Location.X == 123);
                Assert.Equal(new System.Drawing.Point(123, 45), Form.Location);
                Assert.False(Form.IsDisposed);

                // A stamp 1.5 s old must make the form close within one second.
                WriteZuordnung(DateTime.Now.AddSeconds(-1.5), ";123;45;;;;;;;;");
                Pump(() => Form.IsDisposed, 1000);
                Assert.True(Form.IsDisposed);
            });
        }

        [Fact]
        public void File_CleanName_ReplacesEachCharacterThatWindowsForbids()
        {
            // Tab is below ' ', so it is replaced along with the nine listed characters.
            Assert.Equal("a_b_c_d_e_f_g_h_i_j_k.txt", new pnDragDrop.Af().File_CleanName("a\\b/c:d*e?f\"g<h>i|j\tk.txt"));
        }
    }
}
