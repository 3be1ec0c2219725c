using Velreza.Result.Errors;

namespace Velreza.Result;

/// <summary>
/// Outcome of an operation that yields a <typeparamref name="T"/>: the value, or the <see cref="IError"/> that stopped it.
/// </summary>
public sealed class Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    private Result(T? value, IError? error)
    {
        this._value = value;
        this._error = error;
    }

    /// <summary>
    /// Creates a successful result holding <paramref name="value"/>.
    /// </summary>
    public static Result<T> Success(T value)
    {
        return new Result<T>(value, null);
    }

    /// <summary>
    /// Creates a failed result carrying <paramref name="error"/>.
    /// </summary>
    public static Result<T> Error(IError error)
    {
        return new Result<T>(default, error);
    }

    /// <summary>
    /// Tells whether the operation succeeded, handing out its value or its error.
    /// </summary>
    public bool IsSuccess(out T? value, out IError? error)
    {
        value = this._value;
        error = this._error;
        return error is null;
    }
}
