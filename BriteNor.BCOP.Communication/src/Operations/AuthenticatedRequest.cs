/*
 * Gives request records a shared Authentication property, which JSON serialization routes through
 * StringEncodedJsonConverter instead of the default object handling.
 */
using BriteNor.BCOP.Models.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations;


/// <summary>
/// Base for BCOP requests that carry authentication details.
/// </summary>
public abstract record AuthenticatedRequest
{
    #region Properties and definitions

    [JsonConverter(typeof(StringEncodedJsonConverter<AuthenticationDetails>))]
    public AuthenticationDetails Authentication { get; set; }

    /// <summary>
    /// As a record, two instances compare equal when both MachineGroup and AuthenticationToken
    /// match, including when both are null.
    /// </summary>
    public record AuthenticationDetails
    {
        public string? MachineGroup { get; set; }

        public string? AuthenticationToken { get; set; }
    }

    #endregion // Properties and definitions
}
