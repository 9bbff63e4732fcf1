/// <summary>
/// The outcome of one API call: the data on success, or an error code and a readable message.
/// </summary>
public struct ApiResult<T>
{
    public T Data;
    public bool Ok;
    public string Code;
    public string Message;

    /// <summary>True when the call failed with exactly this code.</summary>
    public bool Failed(string code)
    {
        // A successful result never matches a code, even if Code happens to be set.
        return !Ok && Code == code;
    }

    public static ApiResult<T> Success(T data)
    {
        return new ApiResult<T> { Ok = true, Data = data };
    }

    public static ApiResult<T> Fail(string code, string message)
    {
        return new ApiResult<T> { Ok = false, Code = code, Message = message };
    }
}
