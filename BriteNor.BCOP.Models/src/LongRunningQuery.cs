/*
 * A long running query event whose identifier combines its message with a normalized SQL
 * statement, so that queries differing only in extension numbering share one key.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Models;

public partial record LongRunningQuery : BusinessCentralEvent
{
    private static readonly Regex RemoveExtensionSeqNoRegex = GetRemoveExtensionSeqNoRegex();

    /// <summary>
    /// Matches an object number followed by "_e" and 1–3 digits, enclosed in a quote or a bracket.
    /// For example, "50100_e12" becomes "50100_eX" and [18_e3] becomes [18_eX].
    /// </summary>
    [GeneratedRegex(@"(?<openQuote>[""\[])(?<objectNumber>\d+)_e\d{1,3}(?<closeQuote>[""\]])")]
    private static partial Regex GetRemoveExtensionSeqNoRegex();

    private readonly string regexReplacement = @"${openQuote}${objectNumber}_eX${closeQuote}";
    private readonly Dictionary<string, string> lrqSpecificDetails = [];

    /// <summary>
    /// Trailing periods are trimmed from the message. A missing "Statement" entry yields an empty
    /// statement after the colon.
    /// </summary>
    public override string Identifier => $"{Message.TrimEnd('.')}: {GeneralizedSqlStatement}";

    public Dictionary<string, string> LRQSpecificDetails { get => lrqSpecificDetails; init => lrqSpecificDetails = value; }
    private string GeneralizedSqlStatement => RemoveExtensionSeqNoRegex.Replace(CleansedSqlStatement, regexReplacement);
    private string CleansedSqlStatement => LRQSpecificDetails.GetValueOrDefault("Statement")?.TrimEnd() ?? string.Empty;
}
