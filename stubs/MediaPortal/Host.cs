// Plain stand-in for the media-center host program: only what the plug-in calls, and a start.
namespace MediaPortal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using MediaPortal.Configuration;
    using MediaPortal.Dialogs;
    using MediaPortal.GUI.Library;

    /// <summary>Loads the plug-in, opens its window and clicks the item picked. Arguments: skin root, active skin.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Config.SkinRoot = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            GUIGraphicsContext.Skin = Path.Combine(Config.SkinRoot, args[1]);
            GUIWindowManager.Add(new GUIDialogMenu());
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SkinUpdater.dll"));
            ISetupForm form = (ISetupForm)Activator.CreateInstance(plugin.GetTypes().First(t => typeof(ISetupForm).IsAssignableFrom(t)));
            form.GetHome(out string text, out _, out _, out _);
            Console.WriteLine(text);
            GUIWindowManager.Add((GUIWindow)form);
            GUIWindow window = GUIWindowManager.GetWindow(form.GetWindowId());
            if (!window.Init())
            {
                Console.WriteLine("The window failed to load.");
                return;
            }

            window.OnPageLoad();
            foreach (var control in window.Controls)
            {
                control.Value.SelectedIndex = Choose(control.Value.Items.Select(item => item.Label + " " + item.Label2).ToList());
                if (control.Value.SelectedIndex >= 0)
                {
                    window.OnClicked(control.Key, control.Value, GUI.Library.Action.ActionType.ACTION_SELECT_ITEM);
                }
            }
        }

        /// <summary>Prints the entries numbered from 1; gives the index of the number read, or -1.</summary>
        internal static int Choose(IList<string> entries)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                Console.WriteLine("{0} {1}", i + 1, entries[i]);
            }

            return int.TryParse(Console.ReadLine(), out int choice) && choice > 0 && choice <= entries.Count ? choice - 1 : -1;
        }
    }
}

namespace MediaPortal.Configuration
{
    using System.IO;

    public static class Config
    {
        internal static string SkinRoot;

        public enum Dir
        {
            Skin
        }

        public static string GetFolder(Dir dir)
        {
            // Every Dir value gives the skin root that Main set, unlike MediaPortal's Config,
            // which maps each Dir to its own configured folder.
            return SkinRoot;
        }

        public static string GetFile(Dir dir, params string[] parts)
        {
            return Path.Combine(GetFolder(dir), Path.Combine(parts));
        }
    }
}

namespace MediaPortal.Dialogs
{
    using System;
    using System.Collections.Generic;

    using MediaPortal.GUI.Library;

    public class GUIDialogMenu : GUIWindow
    {
        private readonly List<string> entries = new List<string>();

        private string heading;

        public override int GetID => (int)Window.WINDOW_DIALOG_MENU;

        public string SelectedLabelText { get; private set; }

        public void Reset()
        {
            entries.Clear();
            heading = SelectedLabelText = string.Empty;
        }

        public void SetHeading(string text)
        {
            heading = text;
        }

        public void Add(string text)
        {
            entries.Add(text);
        }

        /// <summary>
        /// In this stub DoModal prints the heading and numbered entries and reads the pick from the
        /// console, whereas MediaPortal shows the menu on screen and waits for the user.
        /// </summary>
        public void DoModal(int parentId)
        {
            Console.WriteLine(heading);
            int choice = Program.Choose(entries);
            SelectedLabelText = choice < 0 ? string.Empty : entries[choice];
        }
    }
}

namespace MediaPortal.GUI.Library
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    public interface ISetupForm
    {
        int GetWindowId();
        bool GetHome(out string strButtonText, out string strButtonImage, out string strButtonImageFocus, out string strPictureImage);
    }

    public class SkinControlAttribute : Attribute
    {
        public SkinControlAttribute(int id)
        {
            ID = id;
        }

        public int ID { get; }
    }

    public class Action
    {
        public enum ActionType
        {
            ACTION_SELECT_ITEM
        }
    }

    public class GUIControl { }

    public class GUIListItem
    {
        public string Label, Label2, Path;
    }

    public class GUIListControl : GUIControl
    {
        internal readonly List<GUIListItem> Items = new List<GUIListItem>();

        internal int SelectedIndex;

        public GUIListItem SelectedListItem => Items[SelectedIndex];

        public void Add(GUIListItem item)
        {
            Items.Add(item);
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public static class GUIGraphicsContext
    {
        public static string Skin { get; set; }
    }

    public static class GUIWaitCursor
    {
        /// <summary>
        /// Show and Hide do nothing here, while MediaPortal's GUIWaitCursor draws and removes an
        /// on-screen wait animation.
        /// </summary>
        public static void Show() { }

        public static void Hide() { }
    }

    public static class GUIWindowManager
    {
        private static readonly Dictionary<int, GUIWindow> Windows = new Dictionary<int, GUIWindow>();

        /// <summary>
        /// ActiveWindow is never set in this stub, so it always reads 0, whereas MediaPortal
        /// reports the id of the window currently shown.
        /// </summary>
        public static int ActiveWindow { get; }

        public static GUIWindow GetWindow(int windowId)
        {
            return Windows.TryGetValue(windowId, out GUIWindow window) ? window : null;
        }

        internal static void Add(GUIWindow window)
        {
            Windows[window.GetID] = window;
        }
    }

    public class GUIWindow
    {
        internal readonly Dictionary<int, GUIListControl> Controls = new Dictionary<int, GUIListControl>();

        public enum Window
        {
            WINDOW_DIALOG_MENU = 2012
        }

        public virtual int GetID => 0;

        public virtual bool Init()
        {
            return false;
        }

        /// <summary>Reads a layout: makes its list controls and sets the fields marked with their ids.</summary>
        public bool Load(string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlNode node in doc.SelectNodes("/window/controls/control[type='listcontrol']"))
            {
                int id = int.Parse(node["id"].InnerText);
                Controls[id] = new GUIListControl();
                foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.GetCustomAttribute<SkinControlAttribute>()?.ID == id)
                    {
                        field.SetValue(this, Controls[id]);
                    }
                }
            }

            return true;
        }

        protected internal virtual void OnPageLoad() { }

        protected virtual void OnPageDestroy(int newWindowId) { }

        protected internal virtual void OnClicked(int controlId, GUIControl control, Action.ActionType actionType) { }
    }
}
