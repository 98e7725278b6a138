/*
 * Tests that run Form_ProgressBarInfo end to end in all three modes: packing a folder and
 * unpacking it again, downloading from a local HttpListener with and without a content length, and
 * the failure flags for a missing archive, an entry that climbs out of the target folder and a
 * missing source folder. Every dialog goes through Run, which adds a 30-second WinForms timer that
 * closes a dialog that has hung and fails the test. Each test gets its own temporary folder from
 * the constructor, which Dispose deletes with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace OpenBiddingFileTool.Tests
{
    // Each test runs the dialog as Program.Main does: Application.Run until it closes itself.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a separate folder and no
        /// test sees another's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "obft-" + Guid.NewGuid().ToString("N"));

        public FormTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static Form_ProgressBarInfo Run(Form_ProgressBarInfo form)
        {
            bool timedOut = false;
            using (var timer = new System.Windows.Forms.Timer { Interval = 30000 })
            {
                // A WinForms timer ticks on the UI thread, so closing the form here ends
                // Application.Run; timedOut records that the close came from the timer and not
                // from the dialog.
                timer.Tick += (s, e) => { timedOut = true; form.Close(); };
                timer.Start();
                Application.Run(form);
            }
            Assert.False(timedOut, "the dialog did not close itself");
            return form;
        }

        private static byte[] RandomBytes(int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size makes the bytes the same on every run, so a failing comparison
            // can be reproduced.
            new Random(size).NextBytes(data);
            return data;
        }

        // The packing dialog closes on the last file's write; the archive's end is written just after.
        private static void WaitForArchive(string path)
        {
            // Up to 100 tries 50 ms apart, about 5 seconds; ZipFile throws until the archive can
            // be read, and if it still fails after that the method returns quietly and the unpack
            // assertions fail instead.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new ZipFile(path)) return;
                }
                catch (Exception)
                {
                    Thread.Sleep(50);
                }
            }
        }

        [Fact]
        public void PackThenUnpackGivesBackTheFiles()
        {
            string bid = Path.Combine(dir, "bid");
            var files = new Dictionary<string, byte[]>
            {
                ["a.txt"] = Encoding.UTF8.GetBytes("投标函"),
                ["b.bin"] = RandomBytes(300000),
                [Path.Combine("sub", "c.txt")] = Encoding.UTF8.GetBytes("报价单"),
            };
            Directory.CreateDirectory(Path.Combine(bid, "sub"));
            foreach (var file in files)
            {
                File.WriteAllBytes(Path.Combine(bid, file.Key), file.Value);
            }

            // The target is given as dir/out; the packed archive is then expected at dir/out.tbgs.
            Assert.True(Run(new Form_ProgressBarInfo(bid, Path.Combine(dir, "out"), "", 1)).DialogResultOk);
            string tbgs = Path.Combine(dir, "out.tbgs");
            WaitForArchive(tbgs);

            string unpacked = Path.Combine(dir, "unpacked");
            Assert.True(Run(new Form_ProgressBarInfo("", unpacked, tbgs, 2)).DialogResultOk);
            foreach (var file in files)
            {
                // Files are matched by name anywhere under the unpacked folder, so the folder
                // layout is not checked; Single fails if a name is missing or appears twice, and
                // the bytes must match exactly.
                string found = Directory.GetFiles(unpacked, Path.GetFileName(file.Key), SearchOption.AllDirectories).Single();
                Assert.Equal(file.Value, File.ReadAllBytes(found));
            }
        }

        [Fact]
        public void DownloadSavesTheServedBytes()
        {
            // Port 0 makes the OS choose a free port; it is read and released so HttpListener can
            // bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] served = RandomBytes(50000);
            // The server thread answers exactly two requests: the first with a Content-Length
            // header, the second chunked with no length.
            var server = new Thread(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                ctx.Response.ContentLength64 = served.Length;
                ctx.Response.OutputStream.Write(served, 0, served.Length);
                ctx.Response.Close();
                ctx = listener.GetContext();
                ctx.Response.SendChunked = true;
                ctx.Response.OutputStream.Write(served, 0, served.Length);
                ctx.Response.Close();
            });
            server.Start();

            string target = Path.Combine(dir, "招标文件.doc");
            Form_ProgressBarInfo form = Run(new Form_ProgressBarInfo("", target, "http://127.0.0.1:" + port + "/doc", 3));
            Assert.True(form.DialogResultOk);
            Assert.Equal(served, File.ReadAllBytes(target));

            // Without a content length the download fails in a message box on the worker thread; dismiss it.
            form = new Form_ProgressBarInfo("", Path.Combine(dir, "chunked.doc"), "http://127.0.0.1:" + port + "/doc", 3);
            // Every 200 ms, any open form other than the dialog is closed through BeginInvoke,
            // which runs Close on the thread that owns that box.
            using (var dismiss = new System.Windows.Forms.Timer { Interval = 200 })
            {
                dismiss.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x != form).ToList())
                        box.BeginInvoke(new MethodInvoker(box.Close));
                };
                dismiss.Start();
                Assert.False(Run(form).DialogResultOk);
            }
            // The timeout keeps a stuck server thread from hanging the test; closing the listener
            // afterwards also stops a GetContext that is still waiting.
            server.Join(10000);
            listener.Close();
        }

        [Fact]
        public void FailuresAreReportedAndNothingLandsOutside()
        {
            // UnCompress is called directly, without a message loop; the form only supplies the
            // method and is disposed before the packing check.
            var form = new Form_ProgressBarInfo("", dir, "", 2);
            ZipClassInfo.FlagMessage missing = form.UnCompress(Path.Combine(dir, "none.tbgs"), Path.Combine(dir, "x"));
            Assert.Equal(-100, missing.Flag);
            Assert.Equal("找不到需要解压的投标文件!", missing.Msg);

            string evil = Path.Combine(dir, "evil.tbgs");
            using (var zip = new ZipOutputStream(File.Create(evil)))
            {
                // Unpacked into dir/inner, this entry name would land at dir/x; the test expects
                // flag -100 and no file at that path.
                zip.PutNextEntry(new ZipEntry("../x"));
                zip.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            Assert.Equal(-100, form.UnCompress(evil, Path.Combine(dir, "inner")).Flag);
            Assert.False(File.Exists(Path.Combine(dir, "x")));
            form.Dispose();

            // Packing a folder that does not exist must still close the dialog by itself, leave it
            // disposed and report failure with that message prefix.
            Form_ProgressBarInfo pack = Run(new Form_ProgressBarInfo(Path.Combine(dir, "missing"), Path.Combine(dir, "p"), "", 1));
            Assert.False(pack.DialogResultOk);
            Assert.True(pack.IsDisposed);
            Assert.StartsWith("未知错误", pack.Meassage);
        }
    }
}
