/*
 * Wraps an outcome as a success flag with messages. Result<T> also carries a data value, and every
 * factory returns an already completed task.
 */
namespace NorsaTia.Infrastructure.Wrapper;

public interface IResult
{
    List<string> Messages { get; set; }

    bool Succeeded { get; set; }
}

public interface IResult<out T> : IResult
{
    T Data { get; }
}

public class Result : IResult
{
    public List<string> Messages { get; set; } = [];

    public bool Succeeded { get; set; }

    /// <summary>
    /// A single message becomes a one-item list.
    /// </summary>
    public static Task<IResult> FailAsync(string message) => FailAsync([message]);

    public static Task<IResult> FailAsync(List<string> messages) =>
        Task.FromResult<IResult>(new Result { Succeeded = false, Messages = messages });

    /// <summary>
    /// A null message gives an empty list, not a list holding null.
    /// </summary>
    public static Task<IResult> SuccessAsync(string? message = null) =>
        Task.FromResult<IResult>(new Result { Succeeded = true, Messages = message == null ? [] : [message] });
}

public class Result<T> : Result, IResult<T>
{
    public T Data { get; set; } = default!;

    public static Task<IResult<T>> SuccessAsync(T data, List<string> messages) =>
        Task.FromResult<IResult<T>>(new Result<T> { Succeeded = true, Data = data, Messages = messages });
}
