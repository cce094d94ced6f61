/*
 * Wraps every API reply in a success flag, a numeric code, an optional body and detail text. The
 * readable messages are looked up from the IApiStatus given at construction.
 */
using ZendeVio.Core.Interfaces;

namespace ZendeVio.Core.Models;

public class BaseApiResponse
{
    private readonly IApiStatus _apiStatus;

    /// <summary>
    /// Only this constructor stores _apiStatus, so only responses built here can resolve Message
    /// and EnMessage from Code.
    /// </summary>
    public BaseApiResponse(IApiStatus apiStatus, bool success, int code)
    {
        _apiStatus = apiStatus;

        IsSuccess = success;
        Code = code;
    }

    /// <summary>
    /// A body-only response is always a success with Code 0, and no status source is stored.
    /// </summary>
    public BaseApiResponse(object body)
    {
        IsSuccess = true;
        Code = 0;
        Body = body;
    }

    public bool IsSuccess { get; set; }
    public object Body { get; set; }
    public int Code { get; set; }
    /// <summary>
    /// Optional second-level text, from a "Name|detail" exception message.
    /// </summary>
    public string Detail { get; set; }
    /// <summary>
    /// The null-conditional access yields null for Message and EnMessage when the body constructor
    /// was used.
    /// </summary>
    public string Message => _apiStatus?.GetDisplayValue(Code);
    public string EnMessage => _apiStatus?.GetName(Code);
}
