// Stand-in for the Unity engine's player: the frame loop and the host's typed commands (input and screen).
// Commands: show, click, type, toggle, choose, call, pointer, key, scroll, touch, location, pick, wait, quit, and those
// that plug-in stand-ins add to Player.Commands (push). Paths: child names from a root object joined by '/';
// NAME#N is the N-th child of that name, a bare number the N-th child (when no child has that name).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        static int frameDepth;
        static int commandDepth;
        static StringBuilder capture;
        static readonly object printLock = new object();
        static bool quit;
        static bool hasPick;
        static string pick;
        static Vector2 pointerPos;

        // Where output outside commands goes (OpenURL and plug-in messages during frames). Tests may replace it.
        public static TextWriter Out { get; set; } = Console.Out;

        // Whether the app quit (Application.Quit) or the `quit` command was given.
        public static bool HasQuit => quit || Application.quitRequested;

        // More commands: name -> handler(arguments) giving the printed text. A handler throws ArgumentException
        // for wrong arguments. Runs on the main thread between frames.
        public static readonly Dictionary<string, Func<string, string>> Commands = new Dictionary<string, Func<string, string>>();

        internal static bool InFrame => frameDepth > 0;
        internal static bool Busy => frameDepth > 0 || commandDepth > 0;

        // Sets the data folder (persistentDataPath, PlayerPrefs, temp), the platform and the system language.
        public static void Configure(string dataDir, RuntimePlatform platform = RuntimePlatform.LinuxPlayer, SystemLanguage language = SystemLanguage.English)
        {
            Application.persistentDataPath = dataDir;
            Application.platform = platform;
            Application.systemLanguage = language;
            PlayerPrefs.Unload();
        }

        // For tests: destroys every object and clears input, time, picks, payments and a pending scene load.
        public static void Reset()
        {
            Lifecycle.DestroyAll();
            Input.Reset();
            Store.Reset();
            PlayerPrefs.Unload();
            Time.timeAsDouble = 0;
            Time.frameCount = 0;
            SceneManager.pending = null;
            Application.quitRequested = false;
            quit = false;
            hasPick = false;
            pick = null;
            pointerPos = Vector2.zero;
        }

        // The file that the next native file picker, gallery or camera returns; null: the user cancels.
        public static void SetPick(string file)
        {
            hasPick = true;
            pick = file;
        }

        // For the plug-in stand-ins: takes the pick; false when none was named.
        public static bool TakePick(out string file)
        {
            bool had = hasPick;
            file = pick;
            hasPick = false;
            pick = null;
            return had;
        }

        public static void Print(string line)
        {
            lock (printLock)
            {
                if (capture != null)
                {
                    capture.Append(line).Append('\n');
                }
                else
                {
                    Out.WriteLine(line);
                    Out.Flush();
                }
            }
        }

        // One frame: Start for new behaviours, Update, coroutines, then destroys and a scene load.
        public static void Frame()
        {
            frameDepth++;
            try
            {
                Time.frameCount++;
                Time.timeAsDouble += Time.FrameTime;
                Input.BeginFrame();
                Lifecycle.StartAndUpdate();
                Lifecycle.StepCoroutines();
                Lifecycle.DestroyQueued();
            }
            finally
            {
                frameDepth--;
            }
            SceneManager.LoadPending();
        }

        // For tests: runs frames until the condition holds or the time is out, leaving time to other threads.
        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                if (condition())
                {
                    return true;
                }
                if (sw.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }
                Frame();
                Thread.Sleep(2);
            }
        }

        // Reads one command a line (on a background thread) and runs 30 frames a second until quit or the end of input.
        public static void Run(TextReader input)
        {
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            bool eof = false;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }
                eof = true;
            });
            reader.IsBackground = true;
            reader.Start();
            while (!quit && !Application.quitRequested)
            {
                Stopwatch sw = Stopwatch.StartNew();
                if (lines.TryDequeue(out string command))
                {
                    string text = Execute(command);
                    lock (printLock)
                    {
                        Out.Write(text);
                        Out.Flush();
                    }
                    if (quit)
                    {
                        break;
                    }
                }
                else if (Volatile.Read(ref eof) && lines.IsEmpty)
                {
                    break;
                }
                Frame();
                Pace(sw);
            }
        }

        static void Pace(Stopwatch sw)
        {
            int rest = (int)(1000.0 / 30 - sw.Elapsed.TotalMilliseconds);
            Thread.Sleep(Math.Max(1, rest));
        }

        // Runs one typed command; gives what it prints (lines ending in '\n'; errors start with "error: ").
        public static string Execute(string commandLine)
        {
            StringBuilder outer = capture;
            StringBuilder mine = new StringBuilder();
            lock (printLock)
            {
                capture = mine;
            }
            commandDepth++;
            try
            {
                Dispatch(commandLine.Trim());
            }
            catch (ArgumentException e)
            {
                Print("error: " + e.Message);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                commandDepth--;
                lock (printLock)
                {
                    capture = outer;
                }
            }
            return mine.ToString();
        }

        static void Dispatch(string line)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            string name = First(line, out string rest);
            switch (name)
            {
                case "show":
                    Show(rest);
                    break;
                case "click":
                    Click(rest);
                    break;
                case "type":
                {
                    InputField f = Usable<InputField>(Resolve(First(rest, out string text), true));
                    Guarded(() => f.text = text);
                    break;
                }
                case "toggle":
                {
                    Toggle t = Usable<Toggle>(Resolve(First(rest, out string state), true));
                    bool on = ParseChoice(state, "on", "off");
                    Guarded(() => t.isOn = on);
                    break;
                }
                case "choose":
                {
                    Dropdown d = Usable<Dropdown>(Resolve(First(rest, out string number), true));
                    int n = ParseInt(number);
                    if (n < 0 || n >= d.options.Count)
                    {
                        throw new ArgumentException("choice " + n + " out of range (" + d.options.Count + " options)");
                    }
                    Guarded(() => d.value = n);
                    break;
                }
                case "call":
                    Call(rest);
                    break;
                case "pointer":
                    Pointer(rest);
                    break;
                case "key":
                {
                    string keyName = First(rest, out string state);
                    if (!Enum.TryParse(keyName, true, out KeyCode key) || int.TryParse(keyName, out _))
                    {
                        throw new ArgumentException("unknown key: " + keyName);
                    }
                    Input.SetKey(key, ParseChoice(state, "down", "up"));
                    break;
                }
                case "scroll":
                    Input.SetScroll(ParseFloat(rest));
                    break;
                case "touch":
                    Fingers(rest);
                    break;
                case "location":
                {
                    float lat = ParseFloat(First(rest, out string lon));
                    Input.SetLocation(lat, ParseFloat(lon));
                    break;
                }
                case "pick":
                    Pick(rest);
                    break;
                case "wait":
                {
                    int frames = (int)Math.Round(ParseFloat(rest) * 30);
                    for (int i = 0; i < frames && !Application.quitRequested; i++)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        Frame();
                        Pace(sw);
                    }
                    break;
                }
                case "quit":
                    quit = true;
                    break;
                default:
                    if (!Commands.TryGetValue(name, out Func<string, string> handler))
                    {
                        throw new ArgumentException("unknown command: " + name);
                    }
                    string output = handler(rest);
                    if (!string.IsNullOrEmpty(output))
                    {
                        Print(output.TrimEnd('\n'));
                    }
                    break;
            }
        }

        // The first word (or "quoted words") and the rest of the line.
        static string First(string s, out string rest)
        {
            s = s.TrimStart();
            string word;
            if (s.StartsWith("\"", StringComparison.Ordinal) && s.IndexOf('"', 1) > 0)
            {
                int end = s.IndexOf('"', 1);
                word = s.Substring(1, end - 1);
                rest = s.Substring(end + 1).Trim();
            }
            else
            {
                int space = s.IndexOfAny(new[] { ' ', '\t' });
                word = space < 0 ? s : s.Substring(0, space);
                rest = space < 0 ? "" : s.Substring(space + 1).Trim();
            }
            if (word.Length == 0)
            {
                throw new ArgumentException("missing argument");
            }
            return word;
        }

        static int ParseInt(string s)
        {
            if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            {
                throw new ArgumentException("not a whole number: '" + s + "'");
            }
            return v;
        }

        static float ParseFloat(string s)
        {
            if (!float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                throw new ArgumentException("not a number: '" + s + "'");
            }
            return v;
        }

        // True for the first word, false for the second.
        static bool ParseChoice(string s, string yes, string no)
        {
            string w = s.Trim();
            if (w != yes && w != no)
            {
                throw new ArgumentException("expected " + yes + " or " + no + ", not '" + s + "'");
            }
            return w == yes;
        }

        static List<GameObject> Children(GameObject parent)
        {
            return parent == null ? Lifecycle.roots.Where(g => !g.destroyed).ToList() : parent.transform.children.Select(t => t.go).ToList();
        }

        static GameObject Resolve(string path, bool mustBeActive)
        {
            GameObject current = null;
            foreach (string part in path.Split('/'))
            {
                List<GameObject> list = Children(current);
                GameObject next = list.FirstOrDefault(g => g.name == part);
                int hash = part.LastIndexOf('#');
                if (next == null && hash >= 0 && int.TryParse(part.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int nth))
                {
                    string childName = part.Substring(0, hash);
                    next = list.Where(g => g.name == childName).ElementAtOrDefault(nth);
                }
                else if (next == null && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    next = list.ElementAtOrDefault(index);
                }
                if (next == null)
                {
                    throw new ArgumentException("no object '" + part + "' in path '" + path + "'");
                }
                current = next;
            }
            if (current == null)
            {
                throw new ArgumentException("missing path");
            }
            if (mustBeActive && !current.activeInHierarchy)
            {
                throw new ArgumentException("'" + path + "' is not active");
            }
            return current;
        }

        static T Usable<T>(GameObject go) where T : Selectable
        {
            T c = go.GetComponent<T>();
            if (c == null || !c.enabled)
            {
                throw new ArgumentException("no " + typeof(T).Name + " on '" + go.name + "'");
            }
            if (!c.interactable)
            {
                throw new ArgumentException(typeof(T).Name + " '" + go.name + "' is not interactable");
            }
            return c;
        }

        // The path segment that Resolve finds this object by.
        static string Segment(GameObject go, List<GameObject> siblings)
        {
            string n = go.name;
            if (n.Length == 0 || n.Contains('/') || n.Contains('"') || (int.TryParse(n, out _) && siblings.Count(g => g.name == n) > 1))
            {
                return siblings.IndexOf(go).ToString(CultureInfo.InvariantCulture);
            }
            List<GameObject> same = siblings.Where(g => g.name == n).ToList();
            return same.Count > 1 ? n + "#" + same.IndexOf(go) : n;
        }

        static void Show(string path)
        {
            if (path.Length > 0)
            {
                GameObject go = Resolve(path, false);
                if (!go.activeInHierarchy)
                {
                    Print(path + " [inactive]");
                    return;
                }
                ShowTree(go, path);
                return;
            }
            List<GameObject> roots = Children(null);
            foreach (GameObject go in roots)
            {
                if (go.activeSelf)
                {
                    ShowTree(go, Segment(go, roots));
                }
            }
        }

        static void ShowTree(GameObject go, string path)
        {
            StringBuilder sb = new StringBuilder(path.Contains(' ') ? "\"" + path + "\"" : path);
            foreach (Component c in go.components)
            {
                if (c is Behaviour b && !b.enabled)
                {
                    continue;
                }
                switch (c)
                {
                    case Text t:
                        sb.Append(" \"").Append(Escape(t.text)).Append('"');
                        break;
                    case InputField f:
                        sb.Append(" [input \"").Append(Escape(f.text)).Append("\"]");
                        break;
                    case Toggle t:
                        sb.Append(t.isOn ? " [toggle on]" : " [toggle off]");
                        break;
                    case Dropdown d:
                        string choice = d.value < d.options.Count ? d.options[d.value].text : "";
                        sb.Append(" [choice ").Append(d.value).Append(" \"").Append(Escape(choice)).Append("\"]");
                        break;
                    case Image i:
                        if (i.sprite != null)
                        {
                            sb.Append(i.sprite.name.Length > 0 ? " [image " + i.sprite.name + "]" : " [image]");
                        }
                        break;
                    case Button btn:
                        sb.Append(btn.interactable ? " [button]" : " [button disabled]");
                        Color back = btn.colors.normalColor;
                        if (back.a > 0)
                        {
                            sb.Append($" [color #{(int)(back.r * 255):X2}{(int)(back.g * 255):X2}{(int)(back.b * 255):X2}]");
                        }
                        break;
                }
            }
            Print(sb.ToString());
            List<GameObject> children = Children(go);
            foreach (GameObject child in children)
            {
                if (child.activeSelf)
                {
                    ShowTree(child, path + "/" + Segment(child, children));
                }
            }
        }

        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "").Replace("\"", "\\\"");

        static void Click(string path)
        {
            Button b = Usable<Button>(Resolve(path, true));
            Guarded(b.onClick.Invoke);
        }

        // A public method of a component (or of the GameObject) on the path, with no argument or one.
        static void Call(string args)
        {
            GameObject go = Resolve(First(args, out string rest), false);
            string method = First(rest, out string arg);
            if (method.StartsWith("OnPurchase", StringComparison.Ordinal))
            {
                throw new ArgumentException(method + " is answered by the store only");
            }
            bool hasArg = arg.Length > 0;
            foreach (object target in new object[] { go }.Concat(go.components))
            {
                foreach (MethodInfo mi in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    ParameterInfo[] ps = mi.GetParameters();
                    bool defaulted = !hasArg && ps.Length == 1 && ps[0].IsOptional;
                    if (mi.Name != method || mi.IsGenericMethod || ps.Length != (hasArg || defaulted ? 1 : 0))
                    {
                        continue;
                    }
                    object[] values = defaulted ? new[] { ps[0].DefaultValue } : new object[ps.Length];
                    if (hasArg && !TryConvert(arg, ps[0].ParameterType, out values[0]))
                    {
                        continue;
                    }
                    Guarded(() => mi.Invoke(target, values));
                    return;
                }
            }
            throw new ArgumentException("no public method " + method + (hasArg ? "(" + arg + ")" : "()") + " on '" + go.name + "'");
        }

        static bool TryConvert(string s, Type type, out object value)
        {
            value = null;
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (type == typeof(string))
            {
                value = s;
            }
            else if (type == typeof(int) && int.TryParse(s, NumberStyles.Integer, ci, out int i))
            {
                value = i;
            }
            else if (type == typeof(float) && float.TryParse(s, NumberStyles.Float, ci, out float f))
            {
                value = f;
            }
            else if (type == typeof(bool) && bool.TryParse(s, out bool b))
            {
                value = b;
            }
            else if (type.IsEnum && Enum.TryParse(type, s, true, out object e) && Enum.IsDefined(type, e))
            {
                value = e;
            }
            return value != null;
        }

        static void Pointer(string args)
        {
            GameObject go = Resolve(First(args, out string rest), true);
            string kind = First(rest, out string coords);
            float x = ParseFloat(First(coords, out string ys));
            Vector2 pos = new Vector2(x, ParseFloat(ys));
            // Handlers are looked up only among this object's own components, unlike Unity's
            // EventSystem, which raycasts from the pointer position and sends the event to the
            // nearest object up the hierarchy that has a handler; here the coordinates only fill
            // the event data and the mouse position.
            Component[] handlers = go.components.Where(c => kind == "down" ? c is IPointerDownHandler : kind == "drag" ? c is IDragHandler : kind == "up" && c is IPointerUpHandler).ToArray();
            if (handlers.Length == 0)
            {
                throw new ArgumentException("no pointer " + kind + " handler on '" + go.name + "' (kinds: down, drag, up)");
            }
            PointerEventData data = new PointerEventData { position = pos, delta = kind == "down" ? Vector2.zero : pos - pointerPos };
            pointerPos = pos;
            Input.SetMousePosition(pos);
            if (kind != "drag")
            {
                Input.SetMouseButton(0, kind == "down");
            }
            foreach (Component c in handlers)
            {
                Guarded(() =>
                {
                    // Only OnPointerDown, OnDrag or OnPointerUp is called, on the object named by
                    // the path. Unity's input modules also send OnInitializePotentialDrag,
                    // OnBeginDrag, OnEndDrag and OnPointerClick, and send the up event to the
                    // object that took the press.
                    switch (kind)
                    {
                        case "down":
                            ((IPointerDownHandler)c).OnPointerDown(data);
                            break;
                        case "drag":
                            ((IDragHandler)c).OnDrag(data);
                            break;
                        default:
                            ((IPointerUpHandler)c).OnPointerUp(data);
                            break;
                    }
                });
            }
        }

        // Two fingers held at those pixels from the next frame on (moved by the next touch), or lifted ("none").
        static void Fingers(string args)
        {
            if (args == "none")
            {
                Input.SetTouches();
                return;
            }
            string[] xy = args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length != 4)
            {
                throw new ArgumentException("expected touch X1 Y1 X2 Y2 or touch none");
            }
            bool held = Input.touchCount == 2;
            Touch[] fingers = new Touch[2];
            for (int i = 0; i < 2; i++)
            {
                Vector2 pos = new Vector2(ParseFloat(xy[2 * i]), ParseFloat(xy[2 * i + 1]));
                Vector2 last = held ? Input.GetTouch(i).position : pos;
                // A finger that was already held is always given TouchPhase.Moved, even when its
                // position is unchanged. Unity reports an unmoved held finger as Stationary.
                fingers[i] = new Touch { fingerId = i, position = pos, deltaPosition = pos - last, phase = held ? TouchPhase.Moved : TouchPhase.Began };
            }
            Input.SetTouches(fingers);
        }

        // The app's code, called by a command: its exceptions are logged like Unity does, not taken as command errors.
        static void Guarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
            }
        }

        static void Pick(string file)
        {
            if (file.Length == 0)
            {
                SetPick(null);
                return;
            }
            string full = Path.GetFullPath(file);
            if (!File.Exists(full))
            {
                throw new ArgumentException("no file '" + file + "'");
            }
            SetPick(full);
        }
    }
}
