namespace BriteNor.BCOP.Models;

using Microsoft.Extensions.Logging;

/// <summary>	A log entry. </summary>
public class LogEntry
{
    #region Properties

    /// <summary>	The log level<inheritdoc cref="Microsoft.Extensions.Logging.LogLevel"/>. </summary>
    public LogLevel                 LogLevel            { get; init; } 
    /// <summary>	The timestamp of creation. </summary>
    public DateTimeOffset           Timestamp           { get; init; } = DateTimeOffset.Now;

    /// <summary>	A message. </summary>
    public string                   Message             { get; init; } = string.Empty;

    /// <summary>	Context of the log entry (maps to logger.Name). </summary>
    public string?                  Context             { get; init; }

    /// <summary>	Exception (if any). </summary>
    public Exception?               Exception           { get; init; }
    #endregion

    #region Constructors

    /// <summary>	Default constructor. </summary>
    public LogEntry()
    {
    }

    /// <summary>	Constructor. </summary>
    /// <param name="logLevel">	The Microsoft Extension LogLevel. </param>
    /// <param name="ex">	  	An Exception to process. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context. </param>
    public LogEntry(LogLevel logLevel, Exception ex, string message, string? context = null)
    {
        // Timestamp is not set here, so it keeps the initializer value, the moment this object was
        // created.
        LogLevel    = logLevel;
        Exception   = ex;
        Message     = message;
        Context     = context;
    }

    /// <summary>	Constructor. </summary>
    /// <param name="logLevel">	The Microsoft Extension LogLevel. </param>
    /// <param name="message">	The message. </param>
    /// <param name="context">	(Optional) The context</param>
    public LogEntry(LogLevel logLevel, string message, string? context = null)
    {
        LogLevel = logLevel;
        Message = message;
        Context = context;
    }

    /// <summary>	Constructor. </summary>
    /// <param name="message">	The message to set. </param>
    /// <param name="context">	(Optional) The context. </param>
    public LogEntry(string message, string? context = null)
    {
        // Entries built without a level default to Information.
        LogLevel = LogLevel.Information;
        Message = message;
        Context = context;
    }
    #endregion

    /// <summary>	Gets a prefixed. </summary>
    /// <param name="logPrefix">	The log prefix. </param>
    /// <param name="context">  	(Optional) The context. </param>
    /// <returns>	The prefixed LogEntry>. </returns>
    public LogEntry GetPrefixed(string logPrefix, string? context = null)
    {
        // Timestamp, level and exception carry over unchanged, so a prefixed copy keeps the
        // original creation time rather than the time of prefixing. An existing Context wins over
        // the one passed in; the argument only fills a null context. A prefix "[Scan] " on message
        // "done" gives "[Scan] done". The original entry is left as it was.
        return new LogEntry()
        {
            Timestamp   = this.Timestamp,
            LogLevel    = this.LogLevel,
            Message     = logPrefix + this.Message,
            Context     = this.Context ?? context,
            Exception   = this.Exception
        };
    }
}
