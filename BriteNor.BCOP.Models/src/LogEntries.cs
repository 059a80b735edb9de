namespace BriteNor.BCOP.Models;

using Microsoft.Extensions.Logging;

/// <summary>	Collection of log entries. </summary>
public class LogEntries : List<LogEntry>
{

    /// <summary>	Enqueue a trace log entry. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddTrace(string message, string? context = null)
    {
        // Each Add helper stamps the entry with the current time at the call, so list order and
        // timestamps follow call order.
        Add(new LogEntry(LogLevel.Trace, message, context));
    }

    /// <summary>	Enqueue a debug log entry. </summary>
    /// <param name="ex">	  	An Exception to process. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddDebug(Exception ex, string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Debug, ex, message, context));
    }

    /// <summary>	Enqueue a debug log entry. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddDebug(string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Debug, message, context));
    }

    /// <summary>	Adds an information. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddInfo(string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Information, message, context));
    }


    /// <summary>	Enqueue a warning log entry. </summary>
    /// <param name="ex">	  	An Exception to process. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddWarning(Exception ex, string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Warning, ex, message, context));
    }

    /// <summary>	Enqueue a warning log entry. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddWarning(string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Warning, message, context));
    }

    /// <summary>	Enqueue an error log entry. </summary>
    /// <param name="ex">	  	An Exception to process. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddError(Exception ex, string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Error, ex, message, context));
    }

    /// <summary>	Enqueue an error log entry. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddError(string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Error, message, context));
    }

    /// <summary>	Enqueue a critical log entry. </summary>
    /// <param name="ex">	  	An Exception to process. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddCritical(Exception ex, string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Critical, ex, message, context));
    }

    /// <summary>	Enqueue a critical log entry. </summary>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public void AddCritical(string message, string? context = null)
    {
        Add(new LogEntry(LogLevel.Critical, message, context));
    }

    /// <summary>
    /// Builds a new collection of prefixed copies and leaves this one unchanged. The context
    /// argument only applies to entries whose own Context is null. An empty collection yields an
    /// empty result.
    /// </summary>
    public LogEntries GetPrefixed(string logPrefix, string? context = null)
    {
        var prefixedEntries = new LogEntries();

        // Select is lazy; AddRange enumerates it here, so every copy is made before the method
        // returns.
        prefixedEntries.AddRange(this.Select(entry => entry.GetPrefixed(logPrefix, context)));

        return prefixedEntries;
    }

    /// <summary>	Clones and flush. </summary>
    /// <returns>	The cloned entries. </returns>
    public LogEntries CloneAndFlush()
    {
        // The copy must be filled before Clear runs; otherwise it would start empty and the
        // entries would be lost.
        var entries = new LogEntries();
        
        // Only the list is copied: both lists hold the same LogEntry objects, which is harmless
        // because their properties are init-only.
        entries.AddRange(this);

        // Not atomic: an entry added from another thread between AddRange and Clear is dropped
        // without being copied, since List is not thread-safe.
        this.Clear();

        return entries;
    }

    /// <summary>	Gets an empty collection of log entries. </summary>
    /// <value>	An empty collection of log entries. </value>
    public static LogEntries Empty
    {
        get
        {
            // A new instance is returned on every read, so adding to one result never changes a
            // later Empty.
            return new LogEntries();
        }        
    }

}
