using ZendeVio.Core.Enums;

namespace Velvevio {
    /// <summary>
    /// Result of a call: outcome, message, code and data.
    /// </summary>
    public class Result {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public int Code { get; set; }
        public object Data { get; set; }

        public static Result Set(FuncResult result, string message, int code, object data) {
            return new Result { IsSuccess = result == FuncResult.Success, Message = message, Code = code, Data = data };
        }
    }
}
