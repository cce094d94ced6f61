/*
 * Talks to an SMS gateway over HTTPS at the host named in SmsInfo: SmQuery reads an AccountPoint
 * value and SmSend sends one message. Both use an empty-bodied POST that carries every parameter,
 * credentials included, in the query string, while the URLs written to the debug log leave out the
 * password. Both methods parse the gateway's plain-text reply by string matching, and in debug
 * mode SmSend only logs and sends nothing.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Core.Models.SmsSender;

namespace ZendeVio.Infrastructure.Services
{
    public class SmsSender : ISmsSender
    {
        private readonly SmsInfo _smsInfo;

        public SmsSender(SmsInfo smsInfo)
        {
            _smsInfo = smsInfo;
        }

        public async Task<string> SmQuery()
        {
            string url = $"https://{_smsInfo.Dns}/api/mtk/SmQuery?username={_smsInfo.Username}&password={_smsInfo.Password}";
            Core.Su.Debug.AppendLog($"https://{_smsInfo.Dns}/api/mtk/SmQuery?username={_smsInfo.Username}");

            try
            {
                using var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(url, null);
                var apiResponse = await response.Content.ReadAsStringAsync();
                httpClient.Dispose();

                if (apiResponse.Length > 0)
                {
                    Core.Su.Debug.AppendLog("response: " + apiResponse);

                    // Returns the rest of the reply, so "AccountPoint=350" gives "350"; an empty
                    // reply, or one in any other form, falls through to null.
                    if (apiResponse.StartsWith("AccountPoint="))
                        return apiResponse.Replace("AccountPoint=", "");
                }
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        public async Task<object> SmSend(string mobile, string message)
        {
            // In debug mode nothing is sent and the method returns null, so callers must handle
            // null as well as the tuple.
            if (Core.Su.Debug.IsDebug)
            {
                Core.Su.Debug.AppendLog($@"
=========================================================================== 
∥ SmsSender.SmSend, IsDebug 
∥ mobile: {mobile}
∥ message: {message}
===========================================================================
");
            }
            else
            {
                // Only the message text is URL-encoded; mobile goes into the query string as
                // given.
                string messageUrl = System.Web.HttpUtility.UrlEncode(message);
                string url = $"https://{_smsInfo.Dns}/api/mtk/SmSend?CharsetURL=UTF8&username={_smsInfo.Username}&password={_smsInfo.Password}&dstaddr={mobile}&smbody={messageUrl}";
                Core.Su.Debug.AppendLog($"https://{_smsInfo.Dns}/api/mtk/SmSend?CharsetURL=UTF8&username={_smsInfo.Username}&dstaddr={mobile}&smbody={messageUrl}");

                try
                {
                    using var httpClient = new HttpClient();

                    var response = await httpClient.PostAsync(url, null);
                    var apiResponse = await response.Content.ReadAsStringAsync();
                    httpClient.Dispose();

                    if (apiResponse.Length > 0)
                    {
                        Core.Su.Debug.AppendLog("response: " + apiResponse);

                        // A non-empty reply without msgid= is treated as a gateway error and
                        // thrown with the reply as its message; an empty reply falls through to
                        // null.
                        if (!apiResponse.Contains("msgid="))
                            throw new Exception(apiResponse);

                        int iStart = apiResponse.IndexOf("msgid=");
                        // Takes the text between msgid= and the next CR LF, so
                        // "msgid=AB12\r\nmore" gives "AB12"; if no CR LF follows, IndexOf returns
                        // -1, the length goes negative and Substring throws.
                        string msgid = apiResponse.Substring(iStart, (apiResponse.IndexOf("\r\n", iStart) - iStart)).Replace("msgid=", "");
                        Core.Su.Debug.AppendLog("###########SmsSender.SmQuery: " + msgid);

                        // The msgid and the raw reply come back as a ValueTuple boxed to object,
                        // so callers must cast to (string, string) to read them.
                        return (msgid, apiResponse);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return null;
        }
    }
}
