namespace Velreza.Result.Errors;

/// <summary>
/// <see cref="IError"/> that keeps the exception behind a failure, so callers can inspect it.
/// </summary>
public sealed class ExceptionError : IError
{
    /// <summary>
    /// Wraps <paramref name="exception"/>.
    /// </summary>
    public ExceptionError(Exception exception)
    {
        this.Exception = exception;
    }

    /// <summary>
    /// The exception that caused the failure.
    /// </summary>
    public Exception Exception { get; }

    /// <inheritdoc />
    public string Message => this.Exception.Message;
}
