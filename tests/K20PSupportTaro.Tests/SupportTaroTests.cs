using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GrinderLib;
using Microsoft.Win32;
using Xunit;

// The tests share one registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupportTaro.Tests
{
    class RecordingProgress : IGrinderProgress
    {
        public readonly List<String> Calls = new List<String>();
        public int Cancel;

        public int IsCancel() { return Cancel; }
        public void NoteTotalSize(int size) { Calls.Add("NoteTotalSize " + size); }
        public void NoteProcessed(int size) { Calls.Add("NoteProcessed " + size); }
        public void Done(int result) { Calls.Add("Done " + result); }
    }

    public class SupportTaroTests : IDisposable
    {
        static readonly String Here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        readonly String dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static SupportTaroTests()
        {
            // The word processor stand-in installs itself; a lower and an unnumbered entry stand beside it.
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Here, "taro33.exe"), "/install") { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
            using (RegistryKey cr = Registry.LocalMachine.CreateSubKey(@"Software\Justsystem\Common\SETUP\Folder"))
            {
                cr.SetValue("Taro31", Path.GetTempPath());
                cr.SetValue("TaroX", Path.GetTempPath());
            }
        }

        public SupportTaroTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        // A document older than the copy's baseline, since write times are compared to the second.
        String Document(String name, String text)
        {
            String path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-1));
            return path;
        }

        static String MacroLine(String pair)
        {
            return "translated by macro " + Here + "\\TranslateEJ.jsm with pair " + pair + Environment.NewLine;
        }

        // Runs the job on a thread of its own as the translator would, closes any message box that it
        // shows, and fails instead of hanging. Returns how many message boxes were closed.
        static int RunJob(Action job)
        {
            int closed = 0;
            Exception failure = null;
            var thread = new Thread(() =>
            {
                var closer = new System.Windows.Forms.Timer { Interval = 500 };
                closer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Close();
                        closed++;
                    }
                };
                closer.Start();
                try { job(); }
                catch (Exception ex) { failure = ex; }
                closer.Dispose();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the job did not end");
            Assert.Null(failure);
            return closed;
        }

        [Fact]
        public void MissingInputShowsTheErrorThenReportsFailure()
        {
            var progress = new RecordingProgress();
            String output = Path.Combine(dir, "out.jtd");
            int boxes = RunJob(() =>
            {
                var addin = new SupportTaroClass();
                addin.Init();
                addin.TranslateTaroDocumet(Path.Combine(dir, "missing.jtd"), output, "EJ", "style", progress, false);
                addin.Term();
            });
            Assert.Equal(1, boxes);
            Assert.Equal(new[] { "NoteTotalSize 2", "NoteProcessed 2", "Done 0" }, progress.Calls);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void TranslatesEachDocumentWithItsOwnPair()
        {
            var progress = new RecordingProgress();
            String first = Document("first.jtd", "first document\n"), second = Document("second.jtd", "second document\n");
            int boxes = RunJob(() =>
            {
                var addin = new SupportTaroClass();
                addin.Init();
                addin.TranslateTaroDocumet(first, Path.Combine(dir, "first-out.jtd"), "EJ1", "style1", progress, false);
                addin.TranslateTaroDocumet(second, Path.Combine(dir, "second-out.jtd"), "EJ2", "style2", progress, false);
                addin.Term();
            });
            Assert.Equal(0, boxes);
            Assert.Equal("first document\n" + MacroLine("EJ1"), File.ReadAllText(Path.Combine(dir, "first-out.jtd")));
            Assert.Equal("second document\n" + MacroLine("EJ2"), File.ReadAllText(Path.Combine(dir, "second-out.jtd")));
            using (RegistryKey cr = Registry.CurrentUser.OpenSubKey(@"Software\DalleTia_Corp\KoryaV20P\Grinder\Pref"))
            {
                Assert.Equal("EJ2", cr.GetValue("CurrentLanguagePair"));
                Assert.Equal("style2", cr.GetValue("CurrentTranslationStyle"));
            }
            var once = new[] { "NoteTotalSize 2", "NoteProcessed 2", "Done 1" };
            Assert.Equal(once.Concat(once), progress.Calls);
        }

        [Fact]
        public void EndsWhenTheWordProcessorClosesWithoutWritingOrTheUserCancels()
        {
            // With no language pair, the word processor stand-in closes without writing.
            var unwritten = new RecordingProgress();
            var canceled = new RecordingProgress { Cancel = 1 };
            String input = Document("doc.jtd", "document\n");
            RunJob(() =>
            {
                var addin = new SupportTaroClass();
                addin.Init();
                addin.TranslateTaroDocumet(input, Path.Combine(dir, "out1.jtd"), "", "style", unwritten, false);
                addin.TranslateTaroDocumet(input, Path.Combine(dir, "out2.jtd"), "", "style", canceled, false);
                addin.Term();
            });
            Assert.Equal(new[] { "NoteTotalSize 2", "NoteProcessed 2", "Done 0" }, unwritten.Calls);
            Assert.Equal(new[] { "NoteTotalSize 2", "NoteProcessed 0", "Done 0" }, canceled.Calls);
        }

        [Fact]
        public void ExampleHostTranslatesAndOpens()
        {
            String input = Document("doc.jtd", "document\n"), output = Path.Combine(dir, "out.jtd");
            var start = new ProcessStartInfo(Path.Combine(Here, "GrinderHost.exe"),
                                             "\"" + input + "\" \"" + output + "\" EJ style open")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(start))
            {
                bool ended = p.WaitForExit(60000);
                if (!ended) p.Kill();
                Assert.True(ended, "the example did not end");
                String[] lines = p.StandardOutput.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Contains("NoteTotalSize 2", lines);
                Assert.Contains("NoteProcessed 2", lines);
                Assert.Contains("Done 1", lines);
                Assert.Contains("opened " + output, lines);
            }
        }
    }
}
