namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// Outcome given to Velvevio.Result.Set.
    /// </summary>
    public enum FuncResult
    {
        Success = 1,
    }
}
