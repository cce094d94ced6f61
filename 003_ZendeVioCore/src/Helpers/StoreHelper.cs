/*
 * Hides a store id inside a referrer code by interleaving their characters, and splits such a
 * string back into the id (odd positions) and the code (even positions).
 */
namespace ZendeVio.Core.Helpers
{
    public class StoreHelper
    {
        public static string GetReferrerCodeEncode(long storeId, string referrerCode)
        {
            string storeId_str = storeId.ToString();

            // Left-pads the id with zeros to the code's length, e.g. id 42 with code "ABCD"
            // becomes "0042".
            if (storeId_str.Length < referrerCode.Length)
            {
                for (int j = referrerCode.Length - storeId_str.Length, i = 0; i < j; i++)
                {
                    storeId_str = "0" + storeId_str;
                }
            }

            string result = "";
            // Alternates one code character with one id digit: "ABCD" and "0042" give "A0B0C4D2".
            for (int i = 0; i < referrerCode.Length; i++)
            {
                result += referrerCode.Substring(i, 1) + storeId_str.Substring(i, 1);
            }

            return result;
        }

        public static long GetStoreIdByReferrerCode(string referrerCode)
        {
            string result = "";

            // Null or empty input gives -1; otherwise the odd positions of "A0B0C4D2" yield
            // "0042", parsed as 42.
            if (referrerCode != null && referrerCode.Length > 0)
            {
                for (int i = 0; i < referrerCode.Length; i++)
                {
                    if (i % 2 == 1)
                    {
                        result += referrerCode.Substring(i, 1);
                    }
                }

                return long.Parse(result);
            }

            return -1;
        }

        public static string GetReferrerCode(string code)
        {
            string result = "";

            if (code != null && code.Length > 0)
            {
                for (int i=0; i<code.Length; i++)
                {
                    if (i % 2 == 0)
                    {
                        result += code.Substring(i, 1);
                    }
                }
            }

            return result;
        }
    }
}
