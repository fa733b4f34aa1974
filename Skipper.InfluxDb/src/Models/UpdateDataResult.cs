namespace Skipper.InfluxDb.Models;

/// <summary>
/// Exception is set only on failure; a success leaves it null.
/// </summary>
public class UpdateDataResult
{
    public bool IsSuccess { get; init; }
    public Exception Exception { get; init; }
}
