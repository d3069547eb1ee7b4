/*
 * Tests the editor partly through reflection. Registration is refused, so private fields let each
 * test give a library object a working file manager. Each editing test works on a fresh temp copy
 * of sample.mf4, which leaves the shipped sample unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Vector.Mdf4LibDotNet;
using Xunit;

namespace CommentEdit
{
    /// <summary>
    /// The stand-in library refuses every registration, so the editing tests hand its file
    /// manager to MDF4LibTest themselves.
    /// </summary>
    public class CommentEditTests
    {
        /// <summary>
        /// Looked up once by name. If the private field were renamed, this would be null and every
        /// HandFileManager call would throw.
        /// </summary>
        static readonly FieldInfo FileManagerField = typeof(MDF4LibTest).GetField("fileManager", BindingFlags.NonPublic | BindingFlags.Instance);

        static void HandFileManager(MDF4LibTest lib)
        {
            FileManagerField.SetValue(lib, new FileManager(new LogSink()));
        }

        static string CopySample()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mf4");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.mf4"), path);
            return path;
        }

        [Fact]
        public void RegistrationIsRefusedAndLogged()
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Captures what the log sink writes to the console. The expected prefix marks an
            // error-level entry for the refused registration.
            Console.SetOut(log);
            using (MDF4LibTest lib = new MDF4LibTest())
            {
                Assert.False(lib.OpenLib());
            }
            Console.SetOut(console);
            Assert.StartsWith("<LOG_SINK_LEVEL_ERROR> ", log.ToString());
        }

        [Fact]
        public void FormShowsEditsAndSavesComment()
        {
            string path = CopySample();
            Form1 form = new Form1(path);
            // The manager goes to the form's own library object before Show raises Load, which
            // reads the comment into the box.
            MDF4LibTest lib = (MDF4LibTest)typeof(Form1).GetField("mdf", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            HandFileManager(lib);
            form.Show();
            TextBox box = form.Controls.OfType<TextBox>().Single();
            Assert.Equal("Prüfstand Lauf 1", box.Text);
            // Markup characters and a non-ASCII letter check two things: saving escapes them into
            // the XML, and reading decodes UTF-8 and unescapes them.
            box.Text = "<a & b> Tür";
            form.Controls.OfType<Button>().Single().PerformClick();
            form.Close();
            // Closing the form disposed the library object, and the test expects that to clear its
            // file manager. A new manager is handed over before reading back.
            Assert.Null(FileManagerField.GetValue(lib));

            string comment = "";
            HandFileManager(lib);
            Assert.True(lib.ReadComment(path, ref comment));
            Assert.Equal("<a & b> Tür", comment);
        }

        [Fact]
        public void ReadAndSaveFailOnBadFiles()
        {
            string path = CopySample();
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a measurement file");
            using (MDF4LibTest lib = new MDF4LibTest())
            {
                HandFileManager(lib);
                string comment = "";
                Assert.False(lib.ReadComment(text, ref comment));
                Assert.True(lib.ReadComment(path, ref comment));
                // SetComment takes no path, and the test expects it to write to the file of the
                // last successful ReadComment. Once that file is deleted, the save must fail.
                Assert.True(lib.SetComment(comment));
                File.Delete(path);
                Assert.False(lib.SetComment("lost"));
            }
        }

        [Fact]
        public async Task MainReturnsWithoutFile()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (string[] args in new[] { new string[0], new[] { Path.Combine(Path.GetTempPath(), "missing.mf4") } })
            {
                Task run = Task.Run(() => main.Invoke(null, new object[] { args }));
                // Each run must finish within ten seconds. If WhenAny returned the delay task
                // instead, Main would still be running.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            }
        }

        [Fact]
        public void ResolverLoadsLibraryForRunningBitness()
        {
            Assembly dll = MDF4LibTest.ResolveMdfAssembly(null, new ResolveEventArgs("Mdf4Lib"));
            Assert.Equal(IntPtr.Size == 8 ? "Mdf4Lib.netv40_x64" : "Mdf4Lib.netv40_x86", dll.GetName().Name);
        }
    }
}
