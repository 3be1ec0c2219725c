using Velreza.Result.Errors;

namespace Velreza.Result;

/// <summary>
/// Outcome of an operation that yields no value: a success, or the <see cref="IError"/> that stopped it.
/// </summary>
public sealed class Result
{
    private readonly IError? _error;

    private Result(IError? error)
    {
        this._error = error;
    }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static Result Success()
    {
        return new Result(null);
    }

    /// <summary>
    /// Creates a failed result carrying <paramref name="error"/>.
    /// </summary>
    public static Result Error(IError error)
    {
        return new Result(error);
    }

    /// <summary>
    /// Tells whether the operation failed, handing out its error when it did.
    /// </summary>
    public bool IsError(out IError? error)
    {
        error = this._error;
        return error is not null;
    }
}
