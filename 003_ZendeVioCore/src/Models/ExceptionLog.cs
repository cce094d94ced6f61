/*
 * Input for creating an exception log entry. None of its three text fields carry validation
 * attributes, so any of them may arrive null.
 */
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Models;

public class ExceptionLog
{
    public class Input
    {
        public class Create
        {
            
            /// <summary>
            /// 位置
            /// </summary>
            public string Source { get; set; }
            /// <summary>
            /// 執行的SQL
            /// </summary>
            public string SqlCommand { get; set; }
            /// <summary>
            /// 錯誤訊息
            /// </summary>
            public string ErrMsg { get; set; }
        }
    }
}
