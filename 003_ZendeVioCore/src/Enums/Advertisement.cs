namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// Ad slots. Advertisement.PositionId holds one of these values; the back office lists them
    /// (Universal/GetAdvertisementPosition) and the storefront asks for one slot at a time.
    /// </summary>
    public class Advertisement
    {
        public enum Position
        {
            首頁 = 100,
        }
    }
}
