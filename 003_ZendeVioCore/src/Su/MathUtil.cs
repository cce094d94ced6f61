/*
 * Integer rounding helpers (ceiling, floor, floor of a positive quotient, half away from zero) and
 * a shared Random that is recreated once it is more than a minute old.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;

namespace ZendeVio.Core.Su {
    public class MathUtil {

        /// <summary>
        /// 無條件進位
        /// </summary>
        public static int 整數無條件進入(float F) => Convert.ToInt32(Math.Ceiling(F));
        /// <summary>
        /// 無條件捨去去
        /// </summary>
        public static int 整數無條件拾去(float F) => Convert.ToInt32(Math.Floor(F));

        public static int 整數無條件拾去(int 被除數, int 除數) {
            // Both operands must be positive; for example, 7 and 2 give 3.5, floored to 3.
            if (被除數 <= 0 || 除數 <= 0) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DivisorError);
            }
            return 整數無條件拾去(Convert.ToSingle(被除數) / 除數);
        }

        /// <summary>
        /// AwayFromZero sends 2.5 to 3 rather than the default banker's 2.
        /// </summary>
        public static decimal 整數四捨五入(decimal d, int digits = 0) => Math.Round(d, digits, MidpointRounding.AwayFromZero);

        static DateTime LastRandomGenerateTime = DateTime.MinValue;
        static Random _random = new Random();
        public static Random Random {
            get {
                // The timestamp starts at MinValue, so the first access also replaces the
                // instance.
                if (LastRandomGenerateTime < DateTime.Now.AddMinutes(-1)) {
                    _random = new Random();
                    LastRandomGenerateTime = DateTime.Now;
                }
                return _random;
            }
        }
    }
}
