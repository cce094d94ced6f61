namespace Velvevio {
    /// <summary>
    /// Velvevio.WU is ZendeVio.Core.Su.WU: the same roots, logs and cookies.
    /// </summary>
    public class WU : ZendeVio.Core.Su.WU {
    }
}
