using System;

namespace Skipper.Core.Models
{
    /// <summary>
    /// Outcome of an operation; ErrorMessage and Exception tell why it failed.
    /// </summary>
    public class Result
    {
        public bool IsSuccess { get; init; }
        public string ErrorMessage { get; init; }
        public Exception Exception { get; init; }

        public static Result Ok() => new() { IsSuccess = true };
        public static Result Error(string message) => new() { ErrorMessage = message };
        public static Result Error(Exception ex) => new() { ErrorMessage = ex.Message, Exception = ex };
    }

    public class Result<T> : Result
    {
        public T Data { get; init; }
    }
}
