// Stand-in for the framework's request results and fail codes (Torritix.Enterprise.Client.Framework.Contract)
// and the settings change results (Contract.Settings).
using System;

namespace Torritix.Enterprise.Client.Framework.Contract
{
    /// <summary>Marker of a plugin contract interface (what other plugins and the GUI call).</summary>
    public interface IContract
    {
    }

    /// <summary>The outcome of a request: a <see cref="SuccessResult"/>, a <see cref="FailResult"/> or a <see cref="CancelledResult"/>.</summary>
    public abstract class Result
    {
        public bool IsSucceeded()
        {
            return this is SuccessResult;
        }
    }

    public class SuccessResult : Result
    {
        public override string ToString() => "succeeded";
    }

    public class CancelledResult : Result
    {
        public override string ToString() => "cancelled";
    }

    public class FailResult : Result
    {
        public FailResult(FailCode code, DisplayableValue<string>? reason = null)
        {
            Code = code;
            Reason = reason;
        }

        public FailCode Code { get; }

        public DisplayableValue<string>? Reason { get; }

        public override string ToString() => Reason.HasValue ? $"failed {Code}: {Reason}" : $"failed {Code}";
    }

    public enum FailCode
    {
        Failed,
        Exception,
        FeatureNotAvailable,
        InvalidSettings,
        InvalidValue,
        NotApplicable,
        RequestError,
        ServiceNotResponding,
        ServiceUnavailable,
        SettingNotAvailable,
        SettingsNotSupported,
    }

    /// <summary>A value meant to be shown to the user.</summary>
    public struct DisplayableValue<T>
    {
        public DisplayableValue(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override string ToString() => Convert.ToString(Value);
    }
}

namespace Torritix.Enterprise.Client.Framework.Contract.Settings
{
    public class SuccessChangeResult : SuccessResult
    {
    }

    /// <summary>Builds the results of a settings change.</summary>
    public static class SettingsChangeResult
    {
        public static Result Success()
        {
            return new SuccessChangeResult();
        }

        public static Result Fail(FailCode code)
        {
            return new FailResult(code);
        }

        public static Result Fail(FailCode code, DisplayableValue<string> reason)
        {
            return new FailResult(code, reason);
        }

        public static Result Cancelled()
        {
            return new CancelledResult();
        }
    }

    /// <summary>Reads the outcome of a settings change.</summary>
    public static class SettingsChangeResultEx
    {
        public static bool IsSucceeded(this Result result)
        {
            return result is SuccessResult;
        }

        public static bool IsFailed(this Result result, out DisplayableValue<string>? reason)
        {
            var fail = result as FailResult;
            reason = fail?.Reason;
            return fail != null;
        }

        public static bool IsCancelled(this Result result)
        {
            return result is CancelledResult;
        }
    }
}
