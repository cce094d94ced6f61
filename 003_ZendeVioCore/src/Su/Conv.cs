namespace ZendeVio.Core.Su {
    /// <summary>
    /// Texts shared by validation messages, e.g. "2041|OrderId " + RequiredFailed.
    /// </summary>
    public static class Conv {
        public const string RequiredFailed = "是必填欄位";
    }
}
