/*
 * The outcome of an operation that either gives a value or an error, made through
 * Result.Success or Result.Failure.
 */
namespace PelleZa.Shared.Application.Results;

public sealed class Result<TValue, TError>
{
    internal Result(bool isSuccess, TValue value, TError error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }
    /// <summary>
    /// The value of a success; default for a failure.
    /// </summary>
    public TValue Value { get; }
    /// <summary>
    /// The error of a failure; default for a success.
    /// </summary>
    public TError Error { get; }
}

public static class Result
{
    public static Result<TValue, TError> Success<TValue, TError>(TValue value) => new(true, value, default!);

    public static Result<TValue, TError> Failure<TValue, TError>(TError error) => new(false, default!, error);
}
