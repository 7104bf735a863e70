/*
 * Integration tests run the plug-in inside the console host against a live Subversion server. The
 * Repository fixture builds a three-revision repository with svnadmin and svnmucc, serves it over
 * HTTP on a free loopback port through serve.sh, and is shared by the tests of the class. Skin
 * writes skin folders with a SkinVersion.xml naming a revision and URL. Start copies the layout
 * into the active skin, feeds scripted console answers to MediaPortal.Program.Main and returns
 * what it printed.
 */
namespace SkinUpdater.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    using Xunit;

    /// <summary>
    /// Repository served by stubs/svn-server: skin/ has a.xml, b.xml, media/c.xml at r1; r2 changes
    /// a.xml and adds new/n.xml; r3 deletes b.xml.
    /// </summary>
    public sealed class Repository : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so the directory takes that name plus .d to get a
        /// unique name beside it.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.GetTempFileName() + ".d").FullName, Url;

        public Repository()
        {
            string repo = Folder + "/repo", t = Folder + "/";
            Run("svnadmin", "create " + repo);
            // Each file's text equals its name, so the file a2 holds a2 and becomes the r2 content
            // of skin/a.xml.
            foreach (string text in new[] { "a1", "a2", "b", "c", "n" })
            {
                File.WriteAllText(t + text, text);
            }

            foreach (string change in new[] { $"mkdir skin put {t}a1 skin/a.xml put {t}b skin/b.xml mkdir skin/media put {t}c skin/media/c.xml", $"put {t}a2 skin/a.xml mkdir skin/new put {t}n skin/new/n.xml", "rm skin/b.xml" })
            {
                Run("svnmucc", $"-m r -U file://{repo} {change}");
            }

            // Port 0 lets the system pick a free port, which is released again so the server
            // started next can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Run("sh", $"serve.sh start {repo} {port}");
            Url = $"http://127.0.0.1:{port}/svn/skin";
        }

        public void Dispose()
        {
            Run("sh", $"serve.sh stop {Folder}/repo");
            Directory.Delete(Folder, true);
        }

        private static void Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    public class SkinUpdaterPluginTests : IClassFixture<Repository>
    {
        private readonly Repository repository;

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh skin root.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.GetTempFileName() + ".d").FullName;

        public SkinUpdaterPluginTests(Repository repository)
        {
            this.repository = repository;
        }

        [Fact]
        public void ListsEachSkinWithItsStatus()
        {
            Skin("Old", 1);
            Skin("New", 3);
            // Gone's URL names skin/gone, which no revision contains, and Plain has no
            // SkinVersion.xml at all.
            Skin("Gone", 1, "/gone");
            Directory.CreateDirectory(root + "/Plain");
            string output = Start("Plain", "1\n1\n");
            Start("Plain", "2\n1\n");
            Start("Plain", "3\n1\n");
            Start("Plain", "4\n1\n");
            Assert.StartsWith("SkinUpdater\n", output);
            Assert.Contains(" Old Update Avalable (from 1 to 3)\n", output);
            Assert.Contains(" New Up-to-date\n", output);
            Assert.Contains(" Plain Not Supported\n", output);
        }

        [Fact]
        public void WindowFailsToLoadWithoutLayout()
        {
            Skin("Old", 1);
            // Without the copied layout Init fails, so Main prints only the button text and the
            // failure line and reads no input.
            Assert.Equal("SkinUpdater\nThe window failed to load.\n", Start("Old", "1\n1\n", false));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("")]
        public void UpdateToHeadBringsTheSkinToHead(string answer)
        {
            string skin = Skin("Old", 1);
            // An empty answer makes the dialog's Choose return -1, so no option is picked and the
            // skin stays at r1.
            bool updated = answer == "1";
            Assert.Contains("Skin options\n1 Update to head revision\n", Start("Old", $"1\n{answer}\n"));
            // After an update a.xml carries r2's text, n.xml is added, b.xml is removed as of r3,
            // c.xml is untouched and the local mine.txt survives.
            Assert.Equal(updated ? "a2" : "a1", File.ReadAllText(skin + "a.xml"));
            Assert.Equal(updated, File.Exists(skin + "new/n.xml") && File.ReadAllText(skin + "new/n.xml") == "n");
            Assert.Equal(!updated, File.Exists(skin + "b.xml"));
            Assert.Equal("c", File.ReadAllText(skin + "media/c.xml"));
            Assert.True(File.Exists(skin + "mine.txt"));
            // Empty input makes every Choose return -1, so this run only lists the skins.
            Assert.Contains(updated ? " Old Up-to-date\n" : " Old Update Avalable (from 1 to 3)\n", Start("Old", string.Empty));
        }

        /// <summary>Makes a skin at the revision, with r1's files and one of its own.</summary>
        private string Skin(string name, int revision, string folder = "")
        {
            string skin = Directory.CreateDirectory($"{root}/{name}/media").Parent.FullName + "/";
            File.WriteAllText(skin + "SkinVersion.xml", $"<?xml version=\"1.0\"?><v><r>{revision}</r><u>{repository.Url}{folder}</u></v>");
            File.WriteAllText(skin + "a.xml", "a1");
            File.WriteAllText(skin + "media/c.xml", "c");
            File.WriteAllText(skin + "mine.txt", "mine");
            File.WriteAllText(skin + "b.xml", "b");

            return skin;
        }

        /// <summary>Runs the host with the input; gives what it printed.</summary>
        private string Start(string active, string input, bool layout = true)
        {
            if (layout)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SkinUpdater.xml"), $"{root}/{active}/SkinUpdater.xml", true);
            }

            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            // Main runs in-process, so the redirected console captures its output;
            // GUIWindowManager keeps windows between runs, and each Add replaces the window with
            // the same id.
            MediaPortal.Program.Main(new[] { root, active });
            return output.ToString();
        }
    }
}
