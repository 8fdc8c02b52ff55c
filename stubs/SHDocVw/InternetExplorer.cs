// Stand-in for Internet Explorer's automation objects (SHDocVw: InternetExplorer, InternetExplorerClass,
// ShellWindowsClass), which can't be had off Windows. Only the members TeldaVik calls. Windows are not
// shown; they live in one plain-text state file so that they outlive the process that opened them, and
// each records its navigations (flags and url). The file is $SHDOCVW_STATE_FILE, else ie-windows.txt in
// the temporary folder. Format, one line each: "window <id> <visible>", then its "property <name>\t<value>"
// and "navigate <flags>\t<url>" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SHDocVw
{
    public interface InternetExplorer
    {
        string FullName { get; }
        bool Visible { get; set; }
        object GetProperty(string Property);
        void PutProperty(string Property, object vtValue);
        void Navigate2(object URL, object Flags);
    }

    public class InternetExplorerClass : InternetExplorer
    {
        private readonly int id;

        public InternetExplorerClass()
        {
            id = WindowStore.Change(windows =>
            {
                int next = 1;
                foreach (var w in windows) next = Math.Max(next, w.Id + 1);
                windows.Add(new WindowStore.Window { Id = next });
                return next;
            });
        }

        internal InternetExplorerClass(int id)
        {
            this.id = id;
        }

        public string FullName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer", "iexplore.exe"); }
        }

        public bool Visible
        {
            get { return WindowStore.Change(windows => Find(windows).Visible); }
            // Setting Visible only stores the flag in the state file and no window appears, unlike
            // Internet Explorer, which shows or hides its window.
            set { WindowStore.Change(windows => Find(windows).Visible = value); }
        }

        public object GetProperty(string Property)
        {
            return WindowStore.Change(windows =>
            {
                string value;
                return Find(windows).Properties.TryGetValue(Property, out value) ? value : null;
            });
        }

        public void PutProperty(string Property, object vtValue)
        {
            // The value is kept only as its string form, so GetProperty gives back a string rather
            // than the object that was put, unlike Internet Explorer, which returns the stored
            // value itself.
            WindowStore.Change(windows => Find(windows).Properties[Property] = Convert.ToString(vtValue));
        }

        public void Navigate2(object URL, object Flags)
        {
            WindowStore.Change(windows =>
            {
                // Navigation is only recorded as flags and url, and no page is loaded, unlike
                // Internet Explorer, which navigates the window.
                Find(windows).Navigations.Add(Convert.ToInt32(Flags) + "\t" + URL);
                return true;
            });
        }

        private WindowStore.Window Find(List<WindowStore.Window> windows)
        {
            foreach (var w in windows)
            {
                if (w.Id == id) return w;
            }
            throw new InvalidOperationException("The Internet Explorer window " + id + " is closed");
        }
    }

    public class ShellWindowsClass : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            var open = new List<InternetExplorer>();
            WindowStore.Change(windows =>
            {
                // Only the windows in the state file are listed, each as an Internet Explorer
                // window, whereas the real ShellWindows also lists File Explorer windows.
                foreach (var w in windows) open.Add(new InternetExplorerClass(w.Id));
                return open.Count;
            });
            return open.GetEnumerator();
        }
    }

    internal static class WindowStore
    {
        internal class Window
        {
            public int Id;
            public bool Visible;
            public Dictionary<string, string> Properties = new Dictionary<string, string>();
            public List<string> Navigations = new List<string>();
        }

        private static string StatePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("SHDOCVW_STATE_FILE")
                    ?? Path.Combine(Path.GetTempPath(), "ie-windows.txt");
            }
        }

        // Reads the windows, lets the change act on them and writes them back, holding the file throughout.
        internal static T Change<T>(Func<List<Window>, T> change)
        {
            using (var file = Open())
            {
                var windows = new List<Window>();
                var reader = new StreamReader(file);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int space = line.IndexOf(' ');
                    if (space < 0) continue;
                    string rest = line.Substring(space + 1);
                    switch (line.Substring(0, space))
                    {
                        case "window":
                            var parts = rest.Split(' ');
                            windows.Add(new Window { Id = int.Parse(parts[0]), Visible = bool.Parse(parts[1]) });
                            break;
                        case "property":
                            int tab = rest.IndexOf('\t');
                            windows[windows.Count - 1].Properties[rest.Substring(0, tab)] = rest.Substring(tab + 1);
                            break;
                        case "navigate":
                            windows[windows.Count - 1].Navigations.Add(rest);
                            break;
                    }
                }
                T result = change(windows);
                file.SetLength(0);
                var writer = new StreamWriter(file);
                foreach (var w in windows)
                {
                    writer.WriteLine("window " + w.Id + " " + w.Visible);
                    foreach (var p in w.Properties) writer.WriteLine("property " + p.Key + "\t" + p.Value);
                    foreach (var n in w.Navigations) writer.WriteLine("navigate " + n);
                }
                writer.Flush();
                return result;
            }
        }

        private static FileStream Open()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(StatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 100)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
