namespace ZendeVio.Core.Models
{
    public class SmsSender
    {
        /// <summary>
        /// Settings for the SMS gateway; Password is held as plain text in this model.
        /// </summary>
        public class SmsInfo
        {
            /// <summary>
            /// API DNS
            /// </summary>
            public string Dns { get; set; }
            /// <summary>
            /// 使用者名稱
            /// </summary>
            public string Username { get; set; }
            /// <summary>
            /// 使用者密碼
            /// </summary>
            public string Password { get; set; }
        }
    }
}
