// Stand-in for SharpSvn, whose builds don't load under Mono: the members the plug-in calls, over svn.
namespace SharpSvn
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Xml;

    public enum SvnRevisionType
    {
        Head
    }

    public enum SvnNodeKind
    {
        File,
        Directory
    }

    public enum SvnDiffKind
    {
        Normal,
        Added,
        Modified,
        Deleted
    }

    public class SvnUriTarget
    {
        internal readonly string Url;

        internal readonly string Revision;

        public SvnUriTarget(Uri uri, long revision)
            : this(uri, revision.ToString())
        {
        }

        public SvnUriTarget(Uri uri, SvnRevisionType revision)
            : this(uri, "HEAD")
        {
        }

        private SvnUriTarget(Uri uri, string revision)
        {
            Url = uri.AbsoluteUri.TrimEnd('/');
            Revision = revision;
        }
    }

    public class SvnException : Exception
    {
        public SvnException(string message)
            : base(message)
        {
        }
    }

    public class SvnInfoEventArgs : EventArgs
    {
        public long Revision { get; internal set; }
    }

    public class SvnDiffSummaryEventArgs : EventArgs
    {
        /// <summary>The changed path, relative to the from-target's URL.</summary>
        public string Path { get; internal set; }

        public SvnDiffKind DiffKind { get; internal set; }

        public SvnNodeKind NodeKind { get; internal set; }
    }

    public class SvnClient : IDisposable
    {
        /// <summary>
        /// GetInfo and DiffSummary return nothing here, whereas SharpSvn's versions return a bool.
        /// In this stub any failure is an SvnException built from a non-zero svn exit.
        /// </summary>
        public void GetInfo(Uri target, out SvnInfoEventArgs info)
        {
            info = new SvnInfoEventArgs { Revision = long.Parse(Svn("info", target.AbsoluteUri).SelectSingleNode("//entry/@revision").Value) };
        }

        public void DiffSummary(SvnUriTarget from, SvnUriTarget to, EventHandler<SvnDiffSummaryEventArgs> handler)
        {
            foreach (XmlElement path in Svn("diff --summarize", from.Url + "@" + from.Revision, to.Url + "@" + to.Revision).SelectNodes("//path"))
            {
                string item = path.GetAttribute("item");
                handler(this, new SvnDiffSummaryEventArgs
                {
                    Path = Uri.UnescapeDataString(path.InnerText.Substring(from.Url.Length).TrimStart('/')),
                    DiffKind = item == "none" ? SvnDiffKind.Normal : (SvnDiffKind)Enum.Parse(typeof(SvnDiffKind), item, true),
                    NodeKind = path.GetAttribute("kind") == "dir" ? SvnNodeKind.Directory : SvnNodeKind.File,
                });
            }
        }

        /// <summary>
        /// Dispose is empty here, whereas SharpSvn's client releases its native resources.
        /// </summary>
        public void Dispose() { }

        private static XmlDocument Svn(string command, params string[] urls)
        {
            ProcessStartInfo start = new ProcessStartInfo("svn", command + " --xml --non-interactive " + string.Join(" ", urls))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process svn = Process.Start(start))
            {
                Task<string> error = svn.StandardError.ReadToEndAsync();
                string output = svn.StandardOutput.ReadToEnd();
                svn.WaitForExit();
                if (svn.ExitCode != 0)
                {
                    throw new SvnException(error.Result.Trim());
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(output);
                return doc;
            }
        }
    }
}
