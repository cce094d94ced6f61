using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZendeVio.Core.Su {
    /// <summary>
    /// Text template for mails, SMS bodies and HTML pages.
    /// A placeholder is written {Name}. A block is a marked region of the text:
    /// &lt;!--Name--&gt; ... &lt;!--/Name--&gt;. RemoveBlock drops a block with its content, Child
    /// takes a block as a template of its own (Bind with a list repeats it once per item), and
    /// ResultAfterBuildAll gives the text with every step applied and the block marks removed.
    /// Steps run in the order they were asked for, after the children are put back in place, so
    /// a ReplaceString on the parent also reaches the text of its children.
    /// </summary>
    public class Template {
        /// <summary>Folder of the HTML templates (pages, notify mails).</summary>
        public static string TemplateRoot { get; set; }
        public static string AdminAssetsFileRoot { get; set; }
        public static string FrontEndAssetsFileRoot { get; set; }
        public static string FrontEndAssetsUrlRoot { get; set; }

        private readonly string _text;
        private readonly List<Func<string, string>> _steps = new List<Func<string, string>>();
        private readonly List<KeyValuePair<string, Template>> _children = new List<KeyValuePair<string, Template>>();
        private IEnumerable _items;

        /// <summary>
        /// template is a file path (separators may be written '\' or '/') or the template text
        /// itself. A path that names no existing file is taken as text.
        /// </summary>
        public Template(string template) {
            template = template ?? "";
            var path = ToLocalPath(template);
            if (template.Length < 1024 && template.IndexOf('\n') < 0 && File.Exists(path)) {
                _text = File.ReadAllText(path);
            } else {
                _text = template;
            }
        }

        /// <summary>
        /// Turns a path built with '\' (as the callers do) into one for this machine, with
        /// doubled separators collapsed.
        /// </summary>
        public static string ToLocalPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return path;
            }
            var sep = Path.DirectorySeparatorChar;
            var s = path.Replace('\\', sep).Replace('/', sep);
            var twice = new string(sep, 2);
            var lead = s.StartsWith(twice) ? twice : "";
            while (s.Contains(twice)) {
                s = s.Replace(twice, sep.ToString());
            }
            return lead.Length > 0 ? sep + s : s;
        }

        private static string StartMark(string name) => "<!--" + name + "-->";
        private static string EndMark(string name) => "<!--/" + name + "-->";
        internal static Regex BlockRegex(string name) =>
            new Regex(Regex.Escape(StartMark(name)) + "(.*?)" + Regex.Escape(EndMark(name)), RegexOptions.Singleline);

        public Template ReplaceString(string oldValue, string newValue) {
            if (!string.IsNullOrEmpty(oldValue)) {
                _steps.Add(s => s.Replace(oldValue, newValue ?? ""));
            }
            return this;
        }

        /// <summary>
        /// Removes every block of that name with its content. A missing block is ignored, or
        /// throws when isThrowIfNotExist is set.
        /// </summary>
        public Template RemoveBlock(string blockName, bool isThrowIfNotExist = false) {
            _steps.Add(s => {
                var re = BlockRegex(blockName);
                if (isThrowIfNotExist && !re.IsMatch(s)) {
                    throw new KeyNotFoundException("Template block not found: " + blockName);
                }
                return re.Replace(s, "");
            });
            return this;
        }

        /// <summary>
        /// Takes the first block of that name as a child template. Its result replaces the block
        /// when the parent is built. A missing block gives an empty child, or throws when
        /// isThrowIfNotExist is set.
        /// </summary>
        public Template Child(string blockName, bool isThrowIfNotExist = false) {
            var m = BlockRegex(blockName).Match(_text);
            if (!m.Success && isThrowIfNotExist) {
                throw new KeyNotFoundException("Template block not found: " + blockName);
            }
            var child = new Template(m.Success ? m.Groups[1].Value : "");
            if (m.Success) {
                _children.Add(new KeyValuePair<string, Template>(blockName, child));
            }
            return child;
        }

        /// <summary>
        /// A list repeats the text once per item, each copy filled from its item; any other object
        /// fills the {PropertyName} placeholders from its public properties.
        /// </summary>
        public Template Bind(object obj) {
            if (obj is IEnumerable items && obj is not string) {
                _items = items;
            } else if (obj != null) {
                _steps.Add(s => Fill(s, obj));
            }
            return this;
        }

        /// <summary>
        /// Fills {Name} from each public property. A property that is a list fills the block of
        /// the same name once per element (a null list removes the block).
        /// </summary>
        private static string Fill(string text, object obj) {
            // Lists first, so an element's {Name} is filled from the element, not from obj.
            var props = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .OrderBy(p => IsList(p) ? 0 : 1);
            foreach (var p in props) {
                if (IsList(p)) {
                    if (text.Contains(StartMark(p.Name))) {
                        var list = p.GetValue(obj) as IEnumerable;
                        text = BlockRegex(p.Name).Replace(text, m => Repeat(m.Groups[1].Value, list));
                    }
                } else {
                    var key = "{" + p.Name + "}";
                    if (text.Contains(key)) {
                        text = text.Replace(key, p.GetValue(obj)?.ToString() ?? "");
                    }
                }
            }
            return text;
        }

        private static bool IsList(PropertyInfo p) =>
            typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string);

        private static string Repeat(string text, IEnumerable items) {
            if (items == null) {
                return "";
            }
            var sb = new System.Text.StringBuilder();
            foreach (var item in items) {
                sb.Append(item == null ? "" : Fill(text, item));
            }
            return sb.ToString();
        }

        private string Build() {
            var s = _text;
            foreach (var kv in _children) {
                var childResult = kv.Value.Build();
                // The marks stay around the child's result, so RemoveBlock still finds it.
                s = BlockRegex(kv.Key).Replace(s, m => StartMark(kv.Key) + childResult + EndMark(kv.Key), 1);
            }
            foreach (var step in _steps) {
                s = step(s);
            }
            if (_items != null) {
                s = Repeat(s, _items);
            }
            return s;
        }

        /// <summary>
        /// The finished text: children in place, every step applied, block marks removed (a mark
        /// is a comment holding only a name, so ordinary HTML comments are kept).
        /// </summary>
        public string ResultAfterBuildAll => Regex.Replace(Build(), @"<!--/?[\p{L}\p{N}_]+-->", "");
    }
}
