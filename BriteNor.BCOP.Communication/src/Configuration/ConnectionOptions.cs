using System.ComponentModel.DataAnnotations;

namespace BriteNor.BCOP.Communication.Configuration
{
    /// <summary>
    /// Connection option
    /// </summary>
    /// <remarks>
    /// During DI context creation these options are validated through <see cref="DataAnnotationValidateOptions{ConnectionOptions}"/>
    /// which triggers an exception if specified ones are invalid.
    /// </remarks>
    public class ConnectionOptions
    {
        /// <summary>
        /// Configuration section name in appsettings.json
        /// </summary>
        public const string ConfigurationSectionName = "Connection";

        /// <summary>
        /// URL to BCP Management Server.
        /// </summary>
        [Url(ErrorMessage = $"Setting '{nameof(Server)}' needs to be a valid URL.")]
        public string? Server { get; set; }

        /// <summary>
        /// Url to the alternative (https) BCP Management Server.
        /// </summary>
        [Url(ErrorMessage = $"Setting '{nameof(AlternativeServer)}' needs to be a valid URL.")]
        public string? AlternativeServer { get; set; }

        /// <summary>
        /// An authorized user account in Business Central.
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// API key for the above account, available on Business Central account page.
        /// </summary>
        public string? WebServiceAccessKey { get; set; }

        /// <summary>
        /// Which machine group this application belongs to.
        /// </summary>
        public string? MachineGroup { get; set; }

        /// <summary>
        /// Machine connection token that was provided by Business Central when machine was registered.
        /// </summary>
        public string? SharedSecret { get; set; }
    }
}
