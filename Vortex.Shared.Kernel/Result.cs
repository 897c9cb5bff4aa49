/*
 * Reports the success or failure of an operation, with an Error on failure. Instances come from
 * the static factories, since the constructors are not public.
 */
namespace Vortex.Shared.Kernel;

public sealed record Error(string Code, string Description);

public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Error? Error { get; }

    public static Result Success() => new(true, null);
    public static Result<T> Success<T>(T value) => new(value, true, null);
    public static Result Failure(Error error) => new(false, error);
    /// <summary>
    /// Value is the default for T, so Failure&lt;Guid&gt; carries Guid.Empty, and IsSuccess should
    /// be checked before Value is read.
    /// </summary>
    public static Result<T> Failure<T>(Error error) => new(default, false, error);
}

/// <summary>
/// Value is default when the result is a failure.
/// </summary>
public sealed class Result<T> : Result
{
    internal Result(T? value, bool isSuccess, Error? error) : base(isSuccess, error) => Value = value!;

    public T Value { get; }
}
