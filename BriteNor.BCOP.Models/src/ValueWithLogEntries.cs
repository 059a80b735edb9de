/*
 * Pairs a value with the log entries gathered while producing it. A callee returns the pair, and a
 * caller merges the entries into its own log through Unwrap or FromWrappedValue.
 */
namespace BriteNor.BCOP.Models;

public class ValueWithLogEntries<TValue>
{
    public required TValue Value { get; init; }
    
    public LogEntries LogEntries { get; init; } = new();

    /// <summary>
    /// Lets a method return a bare value where a wrapper is expected; the wrapper gets a new, empty
    /// LogEntries.
    /// </summary>
    public static implicit operator ValueWithLogEntries<TValue>(TValue value)
        => new () { Value = value };
    
    public static ValueWithLogEntries<TValue> Wrap(TValue value, LogEntries logEntries)
        => new () { Value = value, LogEntries = logEntries };
    
    public static ValueWithLogEntries<TValue> FromWrappedValue(
        ValueWithLogEntries<TValue> wrappedValue,
        LogEntries logEntries)
    {
        // Appends the wrapped entries after those already in logEntries; the result holds
        // logEntries.
        logEntries.AddRange(wrappedValue.LogEntries);
        return new ValueWithLogEntries<TValue>() { Value = wrappedValue.Value, LogEntries = logEntries };
    }
    
    public ValueWithLogEntries<TReplaceValue> ReplaceValue<TReplaceValue>(
        TReplaceValue replacementValue,
        LogEntries? additionalLogEntries = null)
    {
        // Appends the additional entries to this wrapper's LogEntries, which the new wrapper then
        // holds.
        var logEntries = LogEntries;
        if (additionalLogEntries is not null)
            logEntries.AddRange(additionalLogEntries);
        
        return new ValueWithLogEntries<TReplaceValue>() { Value = replacementValue, LogEntries = logEntries };
    }
    
    public TValue Unwrap(LogEntries logEntries)
    {
        // Appends this wrapper's entries to the caller's collection before returning the value.
        logEntries.AddRange(LogEntries);
        return Value;
    }
}

public static class ValueWithLogEntries
{
    /// <summary>
    /// Extension form, so any value can be wrapped as value.Wrap(logEntries).
    /// </summary>
    public static ValueWithLogEntries<TValue> Wrap<TValue>(this TValue value, LogEntries logEntries)
        => ValueWithLogEntries<TValue>.Wrap(value, logEntries);
}
