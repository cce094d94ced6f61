namespace ZendeVio.Core.Interfaces
{
    /// <summary>
    /// 取得 ENUM 名稱及內容
    /// </summary>
    public interface IApiStatus
    {
        /// <summary>
        /// 檢查狀態值
        /// </summary>
        /// <param name="value">要檢查的值</param>
        /// <returns>回傳異常則丟出異常, 回傳 -1 則查無此值</returns>
        int Check(int value);


        /// <summary>
        /// 檢查狀態值
        /// </summary>
        /// <param name="value">要檢查的值</param>
        /// <returns>回傳異常則丟出異常, 回傳 -1 則查無此值</returns>
        int Check(string value);


        /// <summary>
        /// 透過值, 取得顯示在前端的所見
        /// </summary>
        string GetDisplayValue(int value);


        /// <summary>
        /// 透過值, 取得 ENUM 名稱
        /// </summary>
        string GetName(int value);

    } // end interface
}
