/*
 * Checks parsed command options against what a command allows. Callers pass an options object and
 * lambdas that select its members, and each Required or Forbidden overload runs one check per
 * lambda through CheckPresence. Every failing check logs its own Serilog error, naming the option
 * by the flag spelled in its OptionAttribute. Only after all checks have run does an Assert helper
 * throw a single ArgumentException. A member counts as present when its value differs from its
 * type's default, so null, 0 and false all read as absent.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using Serilog;

namespace BuruSftp;

/// <summary>
///     Functions to check presence of command parameters.
/// </summary>
public static class Parameters
{
    /// <summary>
    /// Returns true when the selected member holds a non-default value; otherwise it logs a
    /// "required" error and returns false.
    /// </summary>
    private static bool CheckPresent<TObj, TProp>(TObj obj, Expression<Func<TObj, TProp?>> prop)
    {
        return CheckPresence(obj, true, prop);
    }

    /// <summary>
    /// Mirror of CheckPresent: returns true when the selected member holds its default value, and
    /// logs an "unexpected" error otherwise.
    /// </summary>
    private static bool CheckMissing<TObj, TProp>(TObj obj, Expression<Func<TObj, TProp?>> prop)
    {
        return CheckPresence(obj, false, prop);
    }

    /// <summary>
    /// Shared check behind both wrappers. expectedVal is true when the option must be set and false
    /// when it must be absent, and the result tells whether the actual presence matched.
    /// </summary>
    private static bool CheckPresence<TObj, TProp>(TObj obj, bool expectedVal, Expression<Func<TObj, TProp?>> prop)
    {
        // A null selector imposes no rule and passes.
        if (prop == null) return true;

        // The expression is compiled and run against obj on every call to read the member's
        // current value.
        var value = prop.Compile().Invoke(obj);

        // Presence is judged only by comparison with default(TProp), so an int option explicitly
        // set to 0 looks exactly like one never given.
        var present = !Equals(value, default(TProp));
        if (present != expectedVal)
        {
            // Only reached on a mismatch. The selector must then be a direct member access such as
            // o => o.Name, because any other body shape fails this cast with InvalidCastException.
            var member = ((MemberExpression)prop.Body).Member;
            // The member needs an OptionAttribute to build the message; without one the check
            // throws instead of returning false.
            var attr = member.GetCustomAttribute<OptionAttribute>() ??
                       throw new InvalidOperationException("Cannot find OptionAttribute");

            // Builds the command-line spellings: a LongName of "output" becomes "--output" and a
            // ShortName of 'o' becomes "-o". A blank long name or a '\0' short name means that
            // form does not exist.
            var longName = string.IsNullOrWhiteSpace(attr.LongName) ? null : "--" + attr.LongName;
            var shortName = attr.ShortName == '\0' ? null : "-" + attr.ShortName;

            // When both forms exist the message shows "--output (-o)". When only one exists, that
            // one is used, and when neither exists the C# member name appears instead. The :l
            // specifier makes Serilog render these strings without quotes.
            if (!expectedVal)
            {
                if (longName != null && shortName != null)
                    Log.Error("Unexpected parameter {LongName:l} ({ShortName:l}) in this context",
                        longName, shortName);
                else
                    Log.Error("Unexpected parameter {Name:l} in this context",
                        longName ?? shortName ?? member.Name);
            }
            else
            {
                if (longName != null && shortName != null)
                    Log.Error("Parameter {LongName:l} ({ShortName:l}) in required this context",
                        longName, shortName);
                else
                    Log.Error("Parameter {Name:l} is required in this context",
                        longName ?? shortName ?? member.Name);
            }

            // Logging happens here, not in the caller, so each failing option gets its own message
            // before the single aggregated exception.
            return false;
        }

        return true;
    }


    /// <summary>
    ///     Checks that parameters are provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is missing.
    /// </summary>
    [DebuggerStepThrough]
    public static void Required<TObj, TProp1>(TObj obj, Expression<Func<TObj, TProp1?>> option1)
    {
        // Every CheckPresent argument is evaluated before AssertAllPresent runs, so all missing
        // options are logged even after the first one fails.
        AssertAllPresent(
            CheckPresent(obj, option1)
        );
    }

    /// <summary>
    ///     Checks that all parameters are provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is missing.
    /// </summary>
    [DebuggerStepThrough]
    public static void Required<TObj, TProp1, TProp2>(TObj obj,
        Expression<Func<TObj, TProp1?>> option1, Expression<Func<TObj, TProp2?>> option2)
    {
        AssertAllPresent(
            CheckPresent(obj, option1),
            CheckPresent(obj, option2)
        );
    }


    /// <summary>
    ///     Checks that all parameters are provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is missing.
    /// </summary>
    [DebuggerStepThrough]
    public static void Required<TObj, TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8, TProp9,
        TProp10>(
        TObj obj,
        Expression<Func<TObj, TProp1?>> option1,
        Expression<Func<TObj, TProp2?>> option2,
        Expression<Func<TObj, TProp3?>> option3,
        Expression<Func<TObj, TProp4?>> option4,
        Expression<Func<TObj, TProp5?>> option5,
        Expression<Func<TObj, TProp6?>> option6,
        Expression<Func<TObj, TProp7?>> option7,
        Expression<Func<TObj, TProp8?>> option8,
        Expression<Func<TObj, TProp9?>> option9,
        Expression<Func<TObj, TProp10?>> option10)
    {
        // Same pattern widened to ten selectors; each TPropN is inferred separately, so the
        // selected members may have different types.
        AssertAllPresent(
            CheckPresent(obj, option1),
            CheckPresent(obj, option2),
            CheckPresent(obj, option3),
            CheckPresent(obj, option4),
            CheckPresent(obj, option5),
            CheckPresent(obj, option6),
            CheckPresent(obj, option7),
            CheckPresent(obj, option8),
            CheckPresent(obj, option9),
            CheckPresent(obj, option10)
        );
    }

    /// <summary>
    /// Throws one ArgumentException for the whole batch if any check returned false; the individual
    /// reasons were already logged by CheckPresence.
    /// </summary>
    [DebuggerStepThrough]
    private static void AssertAllPresent(params bool[] conditions)
    {
        // Any over an empty array is false, so a call with no conditions never throws.
        if (conditions.Any(x => !x))
            throw new ArgumentException("Parameter(s) missing.").MarkAsReported();
    }


    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1>(TObj obj, Expression<Func<TObj, TProp1?>> option1)
    {
        // As with Required, each CheckMissing runs and logs before the assertion.
        AssertNoneUnexpected(
            CheckMissing(obj, option1)
        );
    }

    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1, TProp2>(TObj obj,
        Expression<Func<TObj, TProp1?>> option1, Expression<Func<TObj, TProp2?>> option2)
    {
        AssertNoneUnexpected(
            CheckMissing(obj, option1),
            CheckMissing(obj, option2)
        );
    }

    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1, TProp2, TProp3>(TObj obj,
        Expression<Func<TObj, TProp1?>> option1, Expression<Func<TObj, TProp2?>> option2,
        Expression<Func<TObj, TProp3?>> option3)
    {
        AssertNoneUnexpected(
            CheckMissing(obj, option1),
            CheckMissing(obj, option2),
            CheckMissing(obj, option3)
        );
    }

    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1, TProp2, TProp3, TProp4>(TObj obj,
        Expression<Func<TObj, TProp1?>> option1, Expression<Func<TObj, TProp2?>> option2,
        Expression<Func<TObj, TProp3?>> option3, Expression<Func<TObj, TProp4?>> option4)
    {
        AssertNoneUnexpected(
            CheckMissing(obj, option1),
            CheckMissing(obj, option2),
            CheckMissing(obj, option3),
            CheckMissing(obj, option4)
        );
    }

    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1, TProp2, TProp3, TProp4, TProp5>(TObj obj,
        Expression<Func<TObj, TProp1?>> option1, Expression<Func<TObj, TProp2?>> option2,
        Expression<Func<TObj, TProp3?>> option3, Expression<Func<TObj, TProp4?>> option4,
        Expression<Func<TObj, TProp5?>> option5)
    {
        AssertNoneUnexpected(
            CheckMissing(obj, option1),
            CheckMissing(obj, option2),
            CheckMissing(obj, option3),
            CheckMissing(obj, option4),
            CheckMissing(obj, option5)
        );
    }

    /// <summary>
    ///     Checks that parameters are NOT provided. Raises <see cref="ArgumentException" /> if any provided
    ///     parameter is present.
    /// </summary>
    [DebuggerStepThrough]
    public static void Forbidden<TObj, TProp1, TProp2, TProp3, TProp4, TProp5, TProp6, TProp7, TProp8, TProp9,
        TProp10>(
        TObj obj,
        Expression<Func<TObj, TProp1?>> option1,
        Expression<Func<TObj, TProp2?>> option2,
        Expression<Func<TObj, TProp3?>> option3,
        Expression<Func<TObj, TProp4?>> option4,
        Expression<Func<TObj, TProp5?>> option5,
        Expression<Func<TObj, TProp6?>> option6,
        Expression<Func<TObj, TProp7?>> option7,
        Expression<Func<TObj, TProp8?>> option8,
        Expression<Func<TObj, TProp9?>> option9,
        Expression<Func<TObj, TProp10?>> option10)
    {
        // Ten-selector form: a single set option among them is enough to make the call throw, yet
        // all ten are still checked and logged.
        AssertNoneUnexpected(
            CheckMissing(obj, option1),
            CheckMissing(obj, option2),
            CheckMissing(obj, option3),
            CheckMissing(obj, option4),
            CheckMissing(obj, option5),
            CheckMissing(obj, option6),
            CheckMissing(obj, option7),
            CheckMissing(obj, option8),
            CheckMissing(obj, option9),
            CheckMissing(obj, option10)
        );
    }

    /// <summary>
    /// Counterpart of AssertAllPresent for Forbidden, throwing an ArgumentException with its own
    /// message once any option was found set.
    /// </summary>
    [DebuggerStepThrough]
    private static void AssertNoneUnexpected(params bool[] conditions)
    {
        if (conditions.Any(x => !x))
            throw new ArgumentException("Unexpected parameter(s).").MarkAsReported();
    }
}
