/*
 * Holds the result of one machine scan: its server instances and log entries. The counts and the
 * hash are computed on each read from those arrays. Both arrays default to empty.
 */
namespace BriteNor.BCOP.Models;

using System.Security.Cryptography;
using System.Text.Json;
using BriteNor.BCOP.Models.Json;
using Microsoft.Extensions.Logging;

public record ServerInstanceScan
{
    public DateTimeOffset ScanDate { get; init; }
    public MachineScanContext ScanContext { get; init; }
    /// <summary>
    /// Counts entries whose level is Warning or higher in the LogLevel ordering.
    /// </summary>
    public int ScanIssueCount => LogEntries.Where(entry => entry.LogLevel >= LogLevel.Warning).Count();
    public int ServerInstanceDetailsUnusableCount => ServerInstances.Where(instance => instance.ScanDetailsUnusable).Count();
    public int ServerInstanceDetailsUnreliableCount => ServerInstances.Where(instance => instance.ScanDetailsUnreliable).Count();
    /// <summary>
    /// Base64 SHA-256 of all instances, serialized with the HashIdentity options.
    /// </summary>
    public string ServerInstancesHash => Convert.ToBase64String(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(ServerInstances, JsonSerializerOptionsDefaults.HashIdentity)));
    public ServerInstance[] ServerInstances { get; init; } = Array.Empty<ServerInstance>();
    public LogEntry[] LogEntries { get; init; } = Array.Empty<LogEntry>();
}
