/*
 * Drives the updater end to end. Each test writes a local and a server update list, then invokes
 * the program's entry point on its own thread with the test's arguments. It waits for the window's
 * check to finish, then reads and clicks the window's private controls through reflection on the
 * UI thread. The constructor starts an HttpListener on a free loopback port and writes client.xml
 * so the updater downloads from it. Tests share the program folder and static state, so parallel
 * runs are disabled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaDex.Tests
{
    /// <summary>
    /// Runs the updater as Program.Main starts it, with this folder as the program folder,
    /// against a small web server on 127.0.0.1 that serves a temporary folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Resolved from the running Mono process itself through __Internal, so it is only
        /// available when the tests run on Mono.
        /// </summary>
        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        /// <summary>
        /// Program folder with exactly one trailing slash; the updater's config, lists and
        /// installed files all live here.
        /// </summary>
        private static readonly string APP_PATH = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// Random temporary folder that the listener serves; Dispose removes it with everything in
        /// it.
        /// </summary>
        private readonly string strServerRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string strServerPath;
        private readonly HttpListener listener = new HttpListener();
        private Thread uiThread;
        private FormMain form;

        public UpdaterTests()
        {
            // Under Mono, Application.StartupPath is the folder of the process's first argument,
            // and dotnet test's host lies in the SDK: name TellaDex.exe in this folder instead.
            mono_runtime_set_main_args(1, new string[] { APP_PATH + "TellaDex.exe" });
            // Port 0 lets the OS choose a free port; the socket is stopped at once so HttpListener
            // can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int iPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            listener.Start();
            // A background thread, so a GetContext call that is still blocked does not keep the
            // test process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            // Requests for /version/client/... map onto this folder: the update list sits at its
            // root, and downloads sit under update/.
            strServerPath = strServerRoot + "/version/client/";
            Directory.CreateDirectory(strServerPath + "update");
            File.WriteAllText(APP_PATH + "client.xml", "<client><hosts><host>127.0.0.1</host><webport>" + iPort + "</webport></hosts></client>");
            // Starts every test with an empty list of installed files; tests that need installed
            // versions overwrite it.
            File.WriteAllText(APP_PATH + "update.xml", "<UpdateList></UpdateList>");
            // Deleting the log file and replacing the static logger keep errors from an earlier
            // test out of this one.
            File.Delete(APP_PATH + Logger.LOG_FILE);
            FormMain.logger = new Logger();    // as in a new run of the program
        }

        public void Dispose()
        {
            // CloseWindow joins the UI thread, so no update is still running while the files below
            // are deleted.
            CloseWindow();
            listener.Close();
            File.Delete(APP_PATH + "a.txt");
            File.Delete(APP_PATH + Config.MAIN_EXE);
            Directory.Delete(strServerRoot, true);
            if (Directory.Exists(APP_PATH + "map"))
            {
                Directory.Delete(APP_PATH + "map", true);
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Strips the prefix, e.g. /version/client/update/a.txt reads strServerPath +
                    // update/a.txt; a missing file gets a 404 with an empty body.
                    string strPath = strServerPath + context.Request.Url.AbsolutePath.Substring("/version/client/".Length);
                    if (File.Exists(strPath))
                    {
                        byte[] data = File.ReadAllBytes(strPath);
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        /// <summary>
        /// Url defaults to an empty string, which parseUpdateFile keeps; a node with no Url
        /// attribute at all would be dropped.
        /// </summary>
        private static string Node(string strName, string strVersion, string strUrl = "")
        {
            return "<UpdateNode Name=\"" + strName + "\" Version=\"" + strVersion + "\" Size=\"1KB\" Url=\"" + strUrl + "\" />";
        }

        private void Offer(params string[] nodes)
        {
            // Replaces the server's list; called with no nodes, it serves an empty UpdateList.
            File.WriteAllText(strServerPath + "update.xml", "<UpdateList>" + string.Concat(nodes) + "</UpdateList>");
        }

        private void Put(string strUrl, string strContent)
        {
            // Creates any folders in a relative URL such as map/city.txt before writing the file
            // under update/.
            Directory.CreateDirectory(Path.GetDirectoryName(strServerPath + "update/" + strUrl));
            File.WriteAllText(strServerPath + "update/" + strUrl, strContent);
        }

        private void Open(params string[] args)
        {
            // Invoking the entry point lets Program.Main set the start flag and language just as a
            // real launch does; Application.Run then blocks this thread until the window closes.
            uiThread = new Thread(() => typeof(FormMain).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            uiThread.Start();
            // (Mono leaves a window closed while loading in OpenForms)
            Until(() => (form = Application.OpenForms.OfType<FormMain>().LastOrDefault(f => f.IsHandleCreated && !f.IsDisposed)) != null || !uiThread.IsAlive);
            // until the check has run: the window shows its result, or has closed
            Until(() => !uiThread.IsAlive || TextOf("lblInfo") != form.hashTable["lblInfo"].ToString());
        }

        private void CloseWindow()
        {
            // Close must run on the window's own thread, so it is posted with BeginInvoke; Join
            // then waits for Application.Run to return.
            if (uiThread != null && uiThread.IsAlive)
            {
                form.BeginInvoke(new MethodInvoker(form.Close));
                uiThread.Join();
            }
        }

        private void Reopen(params string[] args)
        {
            // Closing first keeps at most one window open, so form and uiThread always refer to
            // the newest run.
            CloseWindow();
            Open(args);
        }

        private static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms and fails the test after 30 seconds, so a hung updater cannot
            // stall the whole run.
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        private T OnForm<T>(Func<T> get)
        {
            // Invoke runs the delegate on the form's UI thread and blocks until it returns its
            // value.
            return (T)form.Invoke(get);
        }

        private Control Find(string strName)
        {
            // Reads a private instance field of FormMain by name; GetField returns null for an
            // unknown name, so GetValue would throw.
            return (Control)typeof(FormMain).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string TextOf(string strName)
        {
            return OnForm(() => Find(strName).Text);
        }

        private void Click(string strName)
        {
            // PerformClick runs the click handler on the UI thread before Invoke returns; the 0
            // only gives OnForm a result type.
            OnForm(() => { ((Button)Find(strName)).PerformClick(); return 0; });
        }

        private string[] Listed()
        {
            // Each row becomes its text plus its third column, e.g. "b.txt 0%".
            return OnForm(() => ((ListView)Find("ListviewUpdate")).Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[2].Text).ToArray());
        }

        private void UpdateToComplete()
        {
            // Two Next clicks start the update; the run counts as finished once btnCancel shows
            // the form's btnCancel1 text.
            Click("btnNext");
            Click("btnNext");
            Until(() => TextOf("btnCancel") == form.hashTable["btnCancel1"].ToString());
        }

        [Fact]
        public void CheckLaunchedByClientListsNewerFilesOrCloses()
        {
            // Installed: a.txt 1.0 and b.txt 1.1. The server offers b.txt 1.2 and a new c.txt, so
            // only those two are listed.
            File.WriteAllText(APP_PATH + "update.xml", "<UpdateList>" + Node("a.txt", "1.0") + Node("b.txt", "1.1") + "</UpdateList>");
            Offer(Node("a.txt", "1.0"), Node("b.txt", "1.2"), Node("c.txt", "1.0"));
            Open("en-US");
            Assert.Equal(new[] { "b.txt 0%", "c.txt 0%" }, Listed());
            Assert.Equal("2 new files, we recommend that you immediately upgrade", TextOf("lblInfo"));

            Offer(Node("a.txt", "1.0"), Node("b.txt", "1.0"));
            Reopen("en-US");
            // When nothing newer is offered, a window started by the client closes by itself, so
            // its thread ends within 10 s.
            Assert.True(uiThread.Join(10000), "the window stays open with nothing new");
        }

        [Fact]
        public void CheckStartedByUserListsInBackgroundOrSaysLatest()
        {
            Offer(Node("a.txt", "1.0"));
            Open();
            Assert.Equal(new[] { "a.txt 0%" }, Listed());
            // A user start, with no arguments, still lists the offered file and shows the count
            // followed by str_tip_3.
            Assert.Equal("1" + form.hashTable["str_tip_3"], TextOf("lblInfo"));

            Offer();
            Reopen();
            // With nothing newer, a user-started window stays open and shows the lblInfo2 and
            // btnCancel2 texts.
            Assert.Equal(form.hashTable["lblInfo2"].ToString(), TextOf("lblInfo"));
            Assert.Equal(form.hashTable["btnCancel2"].ToString(), TextOf("btnCancel"));
            Assert.True(uiThread.IsAlive);

            // the server does not answer: the check says so, not that the version is the latest
            File.Delete(strServerPath + "update.xml");
            Reopen();
            Assert.Equal("连接服务器检查更新失败!", TextOf("lblInfo"));
        }

        [Fact]
        public void UpdateDownloadsInstallsAndRecordsVersions()
        {
            File.WriteAllText(APP_PATH + "update.xml", "<UpdateList>" + Node("a.txt", "1.0") + "</UpdateList>");
            File.WriteAllText(APP_PATH + "a.txt", "old a");
            // The server offers a newer a.txt and a new map\\city.txt whose Url uses forward
            // slashes; Put serves both under update/.
            Offer(Node("a.txt", "1.1"), Node("map\\city.txt", "1.0", "map/city.txt"));
            Put("a.txt", "new a");
            Put("map/city.txt", "city");
            Open("en-US");
            UpdateToComplete();

            Assert.Equal("Update Complete", TextOf("lbState"));
            Assert.Equal(new[] { "a.txt 100%", "map\\city.txt 100%" }, Listed());
            Assert.Equal("new a", File.ReadAllText(APP_PATH + "a.txt"));
            Assert.Equal("city", File.ReadAllText(APP_PATH + "map/city.txt"));
            // No .bak copy of the replaced file is left behind after the install.
            Assert.False(File.Exists(APP_PATH + "a.txt.bak"));
            // The local update.xml now holds the installed versions; it is read back with the
            // updater's own parser.
            string[] installed = Config.parseUpdateFile(File.ReadAllText(APP_PATH + "update.xml")).Select(node => node.Name + " " + node.Version).ToArray();
            Assert.Equal(new[] { "a.txt 1.1", "map\\city.txt 1.0" }, installed);
        }

        [Fact]
        public void FailedDownloadOffersRetryWhichDownloadsAgain()
        {
            Offer(Node("a.txt", "1.0"));
            Open("en-US");
            Click("btnNext");
            Click("btnNext");
            // Nothing is served under update/ yet, so the download fails, and Next comes back
            // enabled as Retry.
            Until(() => OnForm(() => Find("btnNext").Enabled) && TextOf("btnNext") == "Retry(&R)");
            Assert.False(File.Exists(APP_PATH + "a.txt"));

            // With the file served now, the same button downloads it again through to Complete.
            Put("a.txt", "a");
            Click("btnNext");
            Until(() => TextOf("btnCancel") == "Complete");
            Assert.Equal("a", File.ReadAllText(APP_PATH + "a.txt"));
        }

        [Fact]
        public void NameOutsideProgramFolderIsSkipped()
        {
            // A name that climbs out of the program folder with ..\\ is dropped, while a.txt is
            // still listed.
            Offer(Node("..\\a.txt", "1.0"), Node("a.txt", "1.0"));
            Open("en-US");
            Assert.Equal(new[] { "a.txt 0%" }, Listed());
        }

        [Fact]
        public void LanguageArgumentChoosesTexts()
        {
            Offer(Node("a.txt", "1.0"));
            Open("en-US");
            Assert.Equal("Automatic updates", OnForm(() => form.Text));
            Assert.Equal("Update(&N)>", TextOf("btnNext"));

            Reopen("zh-Hant");
            Assert.Equal("自動更新", OnForm(() => form.Text));
            // The zh-Hant texts are checked in hashTable directly; no control shows btnCancel2 at
            // this point.
            Assert.Equal("退出", form.hashTable["btnCancel2"]);
        }

        [Fact]
        public void CaughtErrorsEndUpInLogFile()
        {
            Offer();
            // A local update.xml that is not XML ends the run, and the XmlException reaches the
            // log file.
            File.WriteAllText(APP_PATH + "update.xml", "not xml");
            Open("en-US");
            Assert.True(uiThread.Join(10000));
            Assert.Contains("XmlException", File.ReadAllText(APP_PATH + Logger.LOG_FILE));

            // With the server's list gone, the logged error names the requested path.
            File.Delete(strServerPath + "update.xml");
            Reopen("en-US");
            Assert.True(uiThread.Join(10000));
            Assert.Contains("/version/client/update.xml", File.ReadAllText(APP_PATH + Logger.LOG_FILE));
        }

        [Fact]
        public void CompleteStartsMainProgram()
        {
            Offer(Node("a.txt", "1.0"));
            Put("a.txt", "a");
            Open("en-US");
            UpdateToComplete();
            // Cancel on the finished page starts Config.MAIN_EXE and closes the window.
            Click("btnCancel");
            Assert.True(uiThread.Join(10000));

            // Mono names a process that it started itself after the whole path of its executable;
            // a process that exits while the list is read (such as the stand-in's short-lived helpers) has no name left
            Func<Process[]> started = () => Process.GetProcesses().Where(p =>
            {
                try
                {
                    return Path.GetFileName(p.ProcessName) == Config.MAIN_EXE;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }).ToArray();
            // Waits until a process with that name appears, then kills each one so none outlives
            // the test.
            Until(() => started().Length > 0);
            foreach (Process p in started())
            {
                p.Kill();
                p.WaitForExit();
            }
        }
    }

    public class ConfigTests
    {
        [Theory]
        [InlineData("80", "http://update.host")]
        [InlineData("8000", "http://update.host:8000")]
        public void WebRootNamesPortOtherThan80(string strPort, string strWebRoot)
        {
            // Each case gets a fresh random folder, so the two cases never read each other's
            // config file.
            Config.APP_PATH = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(Config.APP_PATH);
            File.WriteAllText(Config.APP_PATH + Config.CONFIG_FILE, "<client><hosts><host>update.host</host><webport>" + strPort + "</webport></hosts></client>");
            Assert.True(Config.loadConfigFile());
            // Port 80 is left out of the root, and any other port is appended after a colon.
            Assert.Equal(strWebRoot, Config.webRoot);
            Directory.Delete(Config.APP_PATH, true);
        }

        [Fact]
        public void UpdateNodeMissingAttributeIsSkipped()
        {
            string strContent = "<UpdateList><UpdateNode Name=\"a.txt\" Version=\"1.0\" Size=\"1KB\" />"
                + "<UpdateNode Name=\"b.txt\" Version=\"1.0\" Size=\"1KB\" Url=\"\" /></UpdateList>";
            // The node with no Url attribute is dropped, while the one with an empty Url is kept.
            Assert.Equal(new[] { "b.txt" }, Config.parseUpdateFile(strContent).Select(node => node.Name).ToArray());
        }
    }
}
