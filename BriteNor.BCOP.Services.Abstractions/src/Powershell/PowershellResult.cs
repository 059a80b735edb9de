/*
 * Pairs a PowerShell output collection with log entries, with an implicit conversion from a bare
 * collection and factories that attach a log or merge two logs.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.Json;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Scanners;

namespace BriteNor.BCOP.Services.Powershell
{
    public class PowershellResult : ValueWithLogEntries<PSDataCollection<PSObject>>
    {
        public static implicit operator PowershellResult (PSDataCollection<PSObject> psobjects) => new() { Value = psobjects };
        public static PowershellResult Wrap (PSDataCollection<PSObject> value, LogEntries logEntries) => new() { Value = value, LogEntries = logEntries };

        public static PowershellResult FromPowershellResult(PowershellResult wrappedValue, LogEntries logEntries)
        {
            // The caller's list is changed in place: the wrapped result's entries are appended to
            // it, and that same list becomes the new result's log.
            logEntries.AddRange(wrappedValue.LogEntries);
            return new() { Value = wrappedValue.Value, LogEntries = logEntries };
        }
    }
}
