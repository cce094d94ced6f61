/*
 * Input for recording one notification: its method and type from the Notify enums, the receiver,
 * the content and a memo.
 */
using System;
using ZendeVio.Core.Enums;

namespace ZendeVio.Core.Models
{
    public class NotifyLog
    {
        public class Create
        {
            public Notify.Method enMethod { get; set; }
            public Notify.Type enType { get; set; }
            public string Receiver { get; set; }
            public string Content { get; set; }
            public string Memo { get; set; }
        }
    }
}
