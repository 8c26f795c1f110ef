/*
 * A two-slot result: the generic class holds the flag and both slots. The static Result class
 * builds one, leaving the unused slot at its type's default.
 */
namespace SharedForms.Helpers
{
    /// <summary>
    /// Either a success value or a failure value; IsSuccess tells which one is set.
    /// </summary>
    public class Result<TSuccess, TFailure>
    {
        public Result(bool isSuccess, TSuccess success, TFailure failure)
        {
            IsSuccess = isSuccess;
            Success = success;
            Failure = failure;
        }

        public bool IsSuccess { get; }
        public TSuccess Success { get; }
        public TFailure Failure { get; }

        /// <summary>
        /// Shallow copy: reference-type Success or Failure values are shared with the original.
        /// </summary>
        public Result<TSuccess, TFailure> Copy() => new Result<TSuccess, TFailure>(IsSuccess, Success, Failure);
    }

    public static class Result
    {
        /// <summary>
        /// TFailure cannot be inferred from the argument, so callers give both types, e.g.
        /// Result.ToSuccess&lt;int, string&gt;(5).
        /// </summary>
        public static Result<TSuccess, TFailure> ToSuccess<TSuccess, TFailure>(TSuccess value) => new Result<TSuccess, TFailure>(true, value, default);

        public static Result<TSuccess, TFailure> ToFailure<TSuccess, TFailure>(TFailure error) => new Result<TSuccess, TFailure>(false, default, error);
    }
}
