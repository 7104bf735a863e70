/*
 * Lists the installed skins in a MediaPortal window and updates a chosen skin from its Subversion
 * repository. A skin folder may hold a SkinVersion.xml whose second top-level node has the
 * recorded revision as its first child and the repository URL as its second. On page load,
 * ListSkins compares that revision with the repository head and shows the result beside each skin.
 * Clicking an entry opens a menu whose update option fetches changed files, deletes removed ones
 * and writes the head revision back. The version, head and uri fields are scratch state that each
 * step reloads before use.
 */
namespace SkinUpdater
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Xml;

    using MediaPortal.Configuration;
    using MediaPortal.Dialogs;
    using MediaPortal.GUI.Library;

    using SharpSvn;

    public class SkinUpdaterPlugin : GUIWindow, ISetupForm
    {
        /// <summary>
        /// Reused by each update from the dialog, which reloads it from the skin's SkinVersion.xml
        /// before reading and again before writing.
        /// </summary>
        private XmlDocument doc = new XmlDocument();

        private WebClient wc = new WebClient();
        /// <summary>
        /// Bound to the list control with id 110 in the window's skin definition; OnClicked
        /// compares against it to detect a skin being picked.
        /// </summary>
        [SkinControl(110)]
        protected GUIListControl SkinList = null;
        private Dictionary<string, string> diff = new Dictionary<string, string>();
        /// <summary>
        /// Overwritten for every skin ListSkins reads, so after a listing it holds the last skin's
        /// value; ShowSkinDialog reads it again for the chosen skin.
        /// </summary>
        private long version = 0;

        private long head = 0;

        private Uri uri;

        #region ISetupForm members

        public string PluginName()
        {
            return "SkinUpdater";
        }

        public string Description()
        {
            return "Update skins in GUI based on SVN";
        }

        public string Author()
        {
            return "Jane Doe , John Roe";
        }

        public void ShowPlugin()
        {
        }

        public bool CanEnable()
        {
            return true;
        }

        public int GetWindowId()
        {
            // Must equal GetID so the home button opens this window.
            return 45348;
        }

        public bool DefaultEnabled()
        {
            return true;
        }

        public bool HasSetup()
        {
            return true;
        }

        /// <summary>
        /// Returns true with empty images, so the home entry shows only the plugin name as text.
        /// </summary>
        public bool GetHome(out string strButtonText, out string strButtonImage, out string strButtonImageFocus, out string strPictureImage)
        {
            strButtonText = PluginName();
            strButtonImage = string.Empty;
            strButtonImageFocus = string.Empty;
            strPictureImage = string.Empty;
            return true;
        }

        #endregion

        #region IPlugin members

        public override int GetID
        {
            get
            {
                return 45348;
            }
        }

        #endregion

        public override bool Init()
        {
            // The window layout comes from SkinUpdater.xml in the active skin folder; the plugin's
            // start-up result is whatever Load reports.
            return Load(GUIGraphicsContext.Skin + @"\SkinUpdater.xml");
        }

        protected override void OnPageLoad()
        {
            ListSkins();
            base.OnPageLoad();
        }

        protected override void OnPageDestroy(int newWindowId)
        {
            base.OnPageDestroy(newWindowId);
        }

        private void ListSkins()
        {
            // SVN queries block per skin, so the wait cursor stays up until every directory has
            // been checked.
            GUIWaitCursor.Show();
            SkinList.Clear();
            String SkinPath = Config.GetFolder(Config.Dir.Skin);
            if (Directory.Exists(SkinPath))
            {
                string[] skinDirs = Directory.GetDirectories(SkinPath, "*.*");

                foreach (string dir in skinDirs)
                {
                    GUIListItem item = new GUIListItem();
                    // The +1 skips the separator: with SkinPath "C:\Skin" and dir "C:\Skin\Blue"
                    // the name is "Blue".
                    string name = dir.Substring(SkinPath.Length + 1);
                    if (!String.IsNullOrEmpty(name))
                    {
                        item.Label = name;
                        item.Path = dir;
                        
                        if (File.Exists(dir + @"\SkinVersion.xml"))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(dir + @"\SkinVersion.xml");
                            version = Convert.ToInt64(doc.ChildNodes[1].ChildNodes[0].InnerText);
                            uri = new Uri(doc.ChildNodes[1].ChildNodes[1].InnerText);

                            try
                            {
                                // A fresh client per skin is disposed after fetching the head
                                // revision of that skin's URL.
                                using (SvnClient client = new SvnClient())
                                {
                                    SvnInfoEventArgs infoargs;
                                    client.GetInfo(uri, out infoargs);
                                    head = infoargs.Revision;
                                }

                                // With a recorded 120 and head 125 the label reads "Update
                                // Avalable (from 120 to 125)".
                                if (version == head)
                                {
                                    item.Label2 = "Up-to-date";
                                }
                                else
                                {
                                    item.Label2 = String.Format("Update Avalable (from {0} to {1})", version, head);
                                }
                            }
                            catch (SvnException e)
                            {
                                // An unreachable repository or bad URL leaves the SVN error text
                                // as the status, and listing goes on with the next skin.
                                item.Label2 = e.Message;
                            }
                        }
                        else
                        {
                            item.Label2 = "Not Supported";
                        }
                    }

                    SkinList.Add(item);
                }
            }
            GUIWaitCursor.Hide();
        }

        protected override void OnClicked(int controlId, GUIControl control, MediaPortal.GUI.Library.Action.ActionType actionType)
        {
            if (control == this.SkinList)
            {
                // The label is the skin's folder name and Path its full directory, both set in
                // ListSkins.
                ShowSkinDialog(this.SkinList.SelectedListItem.Label, this.SkinList.SelectedListItem.Path);
            }

            base.OnClicked(controlId, control, actionType);
        }

        private void ShowSkinDialog(string SelectedSkin, string path)
        {
            GUIDialogMenu dlg = (GUIDialogMenu)GUIWindowManager.GetWindow((int)GUIWindow.Window.WINDOW_DIALOG_MENU);
            if (dlg == null)
                return;

            dlg.Reset();
            dlg.SetHeading("Skin options");
            dlg.Add("Update to head revision");
            dlg.Add("Autoupdate");

            // Blocks until the user picks or cancels; the choice is matched by its text, so the
            // case labels must stay identical to the added items.
            dlg.DoModal(GUIWindowManager.ActiveWindow);
            switch (dlg.SelectedLabelText)
            {
                case "Update to head revision":
                    if (!File.Exists(path + @"\SkinVersion.xml"))
                        break;
                    doc.Load(path + @"\SkinVersion.xml");
                    version = Convert.ToInt64(doc.ChildNodes[1].ChildNodes[0].InnerText);
                    uri = new Uri(doc.ChildNodes[1].ChildNodes[1].InnerText);
                    // Cleared so entries from an earlier update of another skin are not replayed.
                    diff.Clear();

                    try
                    {
                        using (SvnClient client = new SvnClient())
                        {
                            SvnInfoEventArgs infoargs;
                            client.GetInfo(uri, out infoargs);
                            head = infoargs.Revision;

                            // Collects every path changed between the recorded revision and head.
                            // Paths are relative to the skin URL. Folders are left out: their files
                            // are listed too. Dictionary.Add throws if the same path is reported twice.
                            client.DiffSummary(new SvnUriTarget(uri, version), new SvnUriTarget(uri, SvnRevisionType.Head), (object sender, SvnDiffSummaryEventArgs e) =>
                            {
                                if (e.NodeKind != SvnNodeKind.Directory)
                                    diff.Add(e.Path, e.DiffKind.ToString());
                            });
                        }
                    }
                    catch (SvnException)
                    {
                        // On an SVN failure nothing is downloaded or deleted and SkinVersion.xml
                        // keeps its old revision.
                        break;
                    }

                    string skinFolder = Path.Combine(Config.GetFolder(Config.Dir.Skin), SelectedSkin);

                    foreach (KeyValuePair<string, string> file in diff)
                    {
                        string target = Config.GetFile(Config.Dir.Skin, SelectedSkin, file.Key);
                        // Skips any changed path that would resolve outside the skin's folder,
                        // such as one containing "..".
                        if (!IsInsideFolder(skinFolder, target))
                        {
                            continue;
                        }

                        // DiffKind is stored as its enum name, so "Deleted" matches removed files;
                        // every other kind is downloaded and overwrites the local copy.
                        if (File.Exists(target) && file.Value == "Deleted")
                        {
                            File.Delete(target);
                        }

                        if (file.Value != "Deleted")
                        {
                            // The URL is the skin's repository URL, a slash and the relative path.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            wc.DownloadFile(new Uri(uri.AbsoluteUri.TrimEnd('/') + "/" + file.Key), target);
                        }
                    }

                    // The revision is written only after the loop finishes, so if a download
                    // throws the recorded revision stays at its old value and the next listing
                    // still offers the update.
                    doc.Load(path + @"\SkinVersion.xml");
                    doc.ChildNodes[1].ChildNodes[0].InnerText = head.ToString();
                    doc.Save(path + @"\SkinVersion.xml");
                    break;
                case "Autoupdate":
                    break;
                default:
                    break;
            }
        }

        private static bool IsInsideFolder(string folder, string target)
        {
            // Appending the separator stops a sibling such as "C:\Skin\Blue2" from matching root
            // "C:\Skin\Blue\" by prefix; the comparison ignores case.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
