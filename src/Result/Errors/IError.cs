namespace Velreza.Result.Errors;

/// <summary>
/// Describes why an operation failed, so failures travel as values rather than exceptions.
/// </summary>
public interface IError
{
    /// <summary>
    /// Human-readable description of the failure.
    /// </summary>
    string Message { get; }
}
