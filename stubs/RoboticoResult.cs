// Stand-in for the outside library Robotico.Result, which no package registry serves: only the
// members this repository calls, written from their callers.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result.Errors
{
    /// <summary>An expected failure: a machine-readable code and a message for people.</summary>
    public interface IError
    {
        string Code { get; }

        string Message { get; }
    }
}

namespace Robotico.Result
{
    /// <summary>The outcome of an operation that returns no value: success, or one error.</summary>
    public sealed class Result
    {
        private static readonly Result Ok = new(null);
        private readonly IError? _error;

        private Result(IError? error) => _error = error;

        public static Result Success() => Ok;

        public static Result<T> Success<T>(T value) => new(value, null);

        public static Result Error(IError error)
        {
            ArgumentNullException.ThrowIfNull(error);
            return new Result(error);
        }

        public static Result<T> Error<T>(IError error)
        {
            ArgumentNullException.ThrowIfNull(error);
            return new Result<T>(default, error);
        }

        public bool IsError([NotNullWhen(true)] out IError? error)
        {
            error = _error;
            return error is not null;
        }
    }

    /// <summary>The outcome of an operation that returns a value: the value, or one error.</summary>
    public sealed class Result<T>
    {
        private readonly T? _value;
        private readonly IError? _error;

        internal Result(T? value, IError? error)
        {
            _value = value;
            _error = error;
        }

        // The value is typed T rather than T? so that callers may declare a non-nullable variable;
        // they read it only when this returns true.
        public bool IsSuccess([NotNullWhen(true)] out T value, [NotNullWhen(false)] out IError? error)
        {
            value = _value!;
            error = _error;
            return error is null;
        }
    }
}
