namespace Velvevio {
    /// <summary>
    /// Velvevio.Template is ZendeVio.Core.Su.Template: the same roots and block engine.
    /// </summary>
    public class Template : ZendeVio.Core.Su.Template {
        public Template(string template) : base(template) {
        }
    }
}
