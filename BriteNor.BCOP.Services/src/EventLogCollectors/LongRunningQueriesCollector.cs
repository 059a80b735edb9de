using BriteNor.BCOP.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BriteNor.BCOP.Services.EventLogCollectors;

public partial class LongRunningQueriesCollector(ILogger<LongRunningQueriesCollector> logger)
    : ILongRunningQueriesCollector
{
    public DateTimeOffset? LastChecked { get; private set; }

    public bool IsInitialized => LastChecked.HasValue;

    public void InitCollection(DateTimeOffset lastChecked)
    {
        SetLastChecked(lastChecked);
        logger.LogInformation("Initialized - check for queries since: {LastChecked:yyyy'-'MM'-'dd' 'HH':'mm':'sszzz}", lastChecked);
    }

    /// <summary>
    /// The attribute tells the compiler that LastChecked is non-null after this call.
    /// </summary>
    [MemberNotNull(nameof(LastChecked))]
    public void SetLastChecked(DateTimeOffset lastChecked)
    {
        LastChecked = lastChecked;
    }

    [SupportedOSPlatform("windows")]
    public async Task<LongRunningQueryCollection> Collect(CancellationToken cancellationToken)
    {
        var newQueries = new List<LongRunningQuery>();

        if (!IsInitialized){
            throw new Exception("[LongRunningQueriesCollector] Can not collect LRQs before collector is initialized.");
        }
        var queryCollection = new LongRunningQueryCollection
        {
            CollectionDate = LastChecked!.Value,
            Queries = newQueries
        };

        // Captured before the log is read, so entries written while this pass runs are newer than
        // the returned CollectionDate and get picked up on the next pass.
        var checkConsistentFrom = DateTimeOffset.Now;

        // Check for cancelation after each long running command because in some environments the
        // event log may be very large and the query may take a long time to execute.
        using EventLog eventLog = new("Application");
        if (cancellationToken.IsCancellationRequested)
        {
            // An early return keeps CollectionDate at LastChecked, so a cancelled pass lets the
            // next pass start again from the same point.
            return queryCollection;
        }

        // TimeWritten is a local DateTime, so LastChecked is converted to local time before
        // comparing. The strict ">" drops an entry written at exactly LastChecked, and entries
        // written after checkConsistentFrom are left to the next pass.
        var entries = eventLog.Entries.Cast<EventLogEntry>()
                                        .Where(entry => entry.TimeWritten > LastChecked!.Value.LocalDateTime
                                                        && entry.TimeWritten <= checkConsistentFrom.LocalDateTime
                                                        // We could add a couple more criteria here to avoid pulling
                                                        // other noise from the database, but better to leave the
                                                        // message parsing logic to just a few well defined checks.
                                                        && entry.EntryType == EventLogEntryType.Warning);
        foreach (EventLogEntry entry in entries)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Any queries gathered so far are returned, but CollectionDate stays at
                // LastChecked, so these entries are read again next time.
                return queryCollection;
            }

            // Only warnings from server sources about long-running SQL are kept. Entries about a
            // failed threshold action and Commit statements are skipped.
            if (entry.Source.StartsWith("MicrosoftDynamicsNavServer", StringComparison.InvariantCultureIgnoreCase)
                && entry.Message.Contains("Category: Sql", StringComparison.InvariantCultureIgnoreCase)
                && entry.Message.Contains("Message: Long running SQL statement", StringComparison.InvariantCultureIgnoreCase)
                && !entry.Message.Contains("Exception happened during execution of a threshold action.", StringComparison.InvariantCultureIgnoreCase)
                && !entry.Message.Contains("Statement: Commit", StringComparison.InvariantCultureIgnoreCase))
            {
                if (multiPartMessageLine.IsMatch(entry.Message))
                {
                    logger.LogWarning("Multi-part LRQ message found in event log. This collector does not support multi-part messages yet.\nMessage:\n\n{Message}", entry.Message);
                    continue;
                }

                // In the api eventlog module the eventDetails line is a string, and we filter out the
                // specific details of LRQs into a dictionary.
                // Here we know we're looking for LRQs, so we build a different structure using the
                // dictionaries that the api folks use.
                var eventDetails = new Dictionary<string, string>();
                var lrqSpecificDetails = new Dictionary<string, string>();

                LongRunningQuery query = new()
                {
                    EventDate = new DateTimeOffset(entry.TimeWritten),
                    Message = ProcessEventMessage(entry.Message, eventDetails, lrqSpecificDetails),
                    EventDetails = eventDetails,
                    LRQSpecificDetails = lrqSpecificDetails
                };

                newQueries.Add(query);
            }
        }

        logger.LogInformation("{EntryCount} new log entries found", newQueries.Count);

        return new LongRunningQueryCollection
        {
            CollectionDate = checkConsistentFrom,
            Queries = newQueries
        };
    }

    /// <remarks>
    /// Assumes that the eventmessage uses the most recent format which always begins with the message header.
    /// Assumes that the eventMessage's details use the most recent format which begin with a space before the
    /// detail key, and the colon is followed by a newline.
    /// Unknown behavior if one or both of these assumptions are untrue.
    /// </remarks>
    /// <returns>The pure query message with details removed.</returns>
    internal string ProcessEventMessage(string eventMessage, Dictionary<string, string> eventDetails, Dictionary<string, string> lrqSpecificDetails)
    {
        // Splitting on '\n' leaves the '\r' at the end of each line. The regexes below match that
        // trailing '\r'.
        var lines = eventMessage.Split('\n');
        // Returned unchanged when no line matches the "Message" marker.
        var message = "<unknown>";
        string currentKey = "";
        string currentValue = "";

        var inLRQSpecificDetails = false;
        foreach (var line in lines)
        {
            if (!inLRQSpecificDetails)
            {
                Match m = newEventDetailRegex.Match(line);
                if (m.Success)
                {
                    // A key is only stored once its value is complete, which happens when the next
                    // key line or the marker line is found. Until then, lines that aren't key
                    // lines are added to its value.
                    if (currentKey != "" && !eventDetails.TryAdd(currentKey, currentValue))
                    {
                        // Happens on wrapFault details
                        logger.LogWarning("Key '{Key}' already found in event log message. EventMessage:\n\n{EventMessage}", currentKey, eventMessage);
                        // A repeated key does not throw. Its new value is appended to the stored
                        // one after a newline.
                        eventDetails[currentKey] += "\n" + currentValue;
                    }
                    // For example, "Category: Sql\r" gives key "Category" and value "Sql".
                    currentKey = m.Groups["key"].Value.Trim();
                    currentValue = m.Groups["value"].Value;
                    continue;
                }

                Match messageMatchResult = messageMarkerLine.Match(line);
                if (messageMatchResult.Success)
                {
                    if (currentKey != "" && !eventDetails.TryAdd(currentKey, currentValue))
                    {
                        eventDetails[currentKey] += "\n" + currentValue;
                    }
                    currentKey = "";
                    currentValue = "";
                    message = messageMatchResult.Groups["message"]?.Value ?? "";
                    // Every line after the marker belongs to the LRQ details until a line matches
                    // only the common detail format.
                    inLRQSpecificDetails = true;
                    continue;
                }

                // Value is a multiline string that needs to be appended
                currentValue += "\n" + line;
            }
            // Specific LRQ details section begins here
            else
            {
                // The LRQ pattern is tried first, so a line that matches both patterns stays in
                // the LRQ section.
                Match m = newLrqDetailRegex.Match(line);
                if (m.Success)
                {
                    if (currentKey != "")
                    {
                        lrqSpecificDetails.Add(currentKey, currentValue);
                    }
                    currentKey = m.Groups["key"].Value.Trim();
                    currentValue = m.Groups["value"].Value;
                    continue;
                }

                Match commonMatch = newEventDetailRegex.Match(line);
                if (commonMatch.Success)
                {
                    // Some common fields are included after the LRQ details section.
                    if (currentKey != "")
                    {
                        lrqSpecificDetails.Add(currentKey, currentValue);
                    }
                    currentKey = commonMatch.Groups["key"].Value.Trim();
                    currentValue = commonMatch.Groups["value"].Value;
                    // Switching back lets later lines and the final pending pair be stored in
                    // eventDetails.
                    inLRQSpecificDetails = false;
                    continue;
                }

                // Value is a multiline string that needs to be appended
                currentValue += "\n" + line;
            }
        }

        // The last key has no following key line to trigger its store, so it is stored here in the
        // section that was active at the end.
        if (currentKey != "")
        {
            if (!inLRQSpecificDetails)
            {
                // A repeated key is appended, as it is for the key lines above.
                if (!eventDetails.TryAdd(currentKey, currentValue))
                {
                    eventDetails[currentKey] += "\n" + currentValue;
                }
            }
            else
            {
                lrqSpecificDetails.Add(currentKey, currentValue);
            }
        }

        return message;
    }

    // Could potentially break if the value itself begins with a space
    [GeneratedRegex(@"^(?<pre23space>  )?(\s)?(?<key>[\w ]+):\s(?<value>.*?)(\r|\.\.\.)$")]
    private static partial Regex GetNewLrqDetailRegex();
    /// <summary>
    /// The key may be indented by up to two spaces and an optional whitespace character. The value
    /// must end with '\r' or "...".
    /// </summary>
    private static readonly Regex newLrqDetailRegex = GetNewLrqDetailRegex();

    [GeneratedRegex(@"^(?<key>\S[\w ]+):\s(?<value>.*?)[\r]*$")]
    private static partial Regex GetNewEventDetailRegex();
    /// <summary>
    /// The key must start with a non-space character, which keeps indented LRQ detail lines out.
    /// Trailing '\r' characters are optional and are not part of the value.
    /// </summary>
    private static readonly Regex newEventDetailRegex = GetNewEventDetailRegex();

    // I haven't seen a message that was so long it was split into multiple event log messages, but
    // Microsoft has a document on that process so it may be possible:
    // https://msdn.microsoft.com/en-us/library/dn549898(v=vs.110).aspx
    [GeneratedRegex(@"^Message\s(?<message>.*?)\r$")]
    private static partial Regex GetMessageMarkerLine();
    /// <summary>
    /// This matches a line that starts with "Message" and whitespace. The rest of the line, up to
    /// the final '\r', is taken as the query message.
    /// </summary>
    private static readonly Regex messageMarkerLine = GetMessageMarkerLine();

    [GeneratedRegex(@"^Message \(Message (?<partno>\d+) of (?<totalparts>\d+)\)\s(?<message>.*?)(\r|\.\.\.)$", RegexOptions.Multiline)]
    private static partial Regex GetMultiPartMessageLine();
    /// <summary>
    /// A header line of the form "Message (Message 1 of 3)", anywhere in the entry, marks a message
    /// that was split into parts.
    /// Entries with this header are logged and skipped.
    /// </summary>
    private static readonly Regex multiPartMessageLine = GetMultiPartMessageLine();
}
