using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Communication.Configuration;
using BriteNor.BCOP.Communication.Tasks;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.ODataClient;

/// <summary>
/// OData client to communicate with a BCOP services.
/// </summary>
public class BCODataClient : HttpClient, IODataClient
{
    /// <summary>
    /// This is the System.Text.Json error text for a body that starts with '&lt;', such as an HTML
    /// page returned instead of JSON. The catch filters match on this prefix only.
    /// </summary>
    private const string PARSE_EXCEPTION_MESSAGE_START_OF_HTML_RESPONSE = "'<' is an invalid start";

    private readonly ILogger<BCODataClient> logger;

    private string? companyId;

    public ConnectionOptions Options { get; private set; }
    
    public ConfiguredServerType ActiveServer { get; private set; }

    /// <summary>
    /// Callers can use CompanyId without a null check once this is true. It stays false until
    /// InitCompanyId picks a company.
    /// </summary>
    [MemberNotNullWhen(true, nameof(CompanyId))]
    public bool IsInitialized => !string.IsNullOrEmpty(CompanyId);
    
    /// <summary>
    /// Returns only the host part; scheme, port and path are dropped. Returns null when the active
    /// server has no address.
    /// </summary>
    public string? ActiveServerHostname
    {
        get
        {
            if (ActiveServerAddress == null)
            {
                return null;
            }

            return new Uri(ActiveServerAddress).Host;
        }
    }

    public string? CompanyId
    {
        get => companyId;
        // Remove comes before Add because DefaultRequestHeaders.Add appends. Without it, setting
        // the id twice would send two Company values.
        private set
        {
            companyId = value;
            if (DefaultRequestHeaders.Contains("Company"))
            {
                DefaultRequestHeaders.Remove("Company");
            }

            DefaultRequestHeaders.Add("Company", companyId);
        }
    }

    /// <summary>
    /// Any ActiveServer value other than Secondary resolves to Server. The result is null when that
    /// setting is absent, and DoSendAction handles that case.
    /// </summary>
    private string? ActiveServerAddress
    {
        get
        {
            switch (ActiveServer)
            {
                case ConfiguredServerType.Primary:
                    return Options.Server;
                case ConfiguredServerType.Secondary:
                    return Options.AlternativeServer;
                default:
                    return Options.Server;
            }
        }
    }


    /// <summary>
    /// Address of the server not currently in use. Null means there is no failover target.
    /// </summary>
    private string? GetAlternativeServerAddress()
    {
        switch (ActiveServer)
        {
            case ConfiguredServerType.Primary:
                return Options.AlternativeServer;
            case ConfiguredServerType.Secondary:
                return Options.Server;
            default:
                return Options.Server;
        }
    }
    
    /// <summary>
    /// Toggles between Primary and Secondary. This changes the server for every later call on this
    /// shared client.
    /// </summary>
    private void SwitchToAlternativeServerAddress()
    {
        ActiveServer = ActiveServer switch
        {
            ConfiguredServerType.Primary => ConfiguredServerType.Secondary,
            ConfiguredServerType.Secondary => ConfiguredServerType.Primary,
            _ => ConfiguredServerType.Primary
        };
    }

    public BCODataClient(ILogger<BCODataClient> logger, IOptions<ConnectionOptions> options)
    {
        this.logger = logger;

        // HttpClient starts with a 100 second timeout, so this raises it to 2 minutes.
        if (Timeout.TotalMinutes < 2)
        {
            Timeout = new TimeSpan(0, 2, 0);
        }

        try
        {
            // Reading Value runs options validation, which throws OptionsValidationException on
            // invalid settings.
            Options = options.Value;

            // Builds "user:key" in base64 for Basic auth. Null parts concatenate as empty, and
            // non-ASCII characters become '?'.
            string authHeader = Convert.ToBase64String(Encoding.ASCII.GetBytes(Options.Username + ":" + Options.WebServiceAccessKey));
            DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authHeader);
            DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }
        catch (OptionsValidationException ex)
        {
            // Each validation failure is logged on its own before the rethrow, so construction
            // still fails.
            foreach (string failure in ex.Failures)
            {
                logger.LogError("{OptionValidationError}", failure);
            }

            throw;
        }
    }

    /// <summary>
    /// Init to be called before making any other calls to the server.
    /// </summary>
    /// <remarks>
    /// This implementation is unfortunate in that we take the first company available. But agent code is not meant to
    /// be used in a multicompany enabled scenario anyways, so this is a reasonable simplification. Tools deal with
    /// company selection, see <see cref="Tool.LicenseManagement.Actions.AuthenticateAction.HandleCompanySelection"/>.
    /// </remarks>
    public async Task InitCompanyId(CancellationToken cancellationToken)
    {
        logger.LogInformation("Connecting to BCOP server at: {ServerAddress}", ActiveServerAddress);
        
        var companyClient = new Company { Client = this };

        // The company list is fetched with this client before any Company header has been set.
        var companiesReply = await companyClient.GetAsync(cancellationToken);
        var companies = companiesReply.Value.ToArray();
        if (companies.Length == 1)
        {
            var company = companies[0];
            logger.LogInformation("Use CompanyId of single defined company: {CompanyName} (ID: {CompanyId})",
                company.Name, company.Id);
            CompanyId = company.Id;
        }
        else if (companies.Length == 0)
        {
            // No exception is thrown here. CompanyId stays unset and IsInitialized stays false, so
            // callers have to check it.
            logger.LogError("Unable to determine CompanyId to use to communicate with BCOP Server: No companies returned.");
        }
        else
        {
            // multiple companies; select first matching CompanyRegEx
            string[] companyRegExes =
            [
                @"BCOP\s?Server.*",
                @"BCOP\s?Management.*",
                "Logic\\s?Vision.*",
                "CRONUS.*"
            ];
            // Patterns are tried in list order, and the first pattern matching any company wins;
            // the server's company order does not decide. The patterns are not anchored, so a
            // match may start anywhere in the name. If none matches, CompanyId stays unset and
            // nothing is logged.
            foreach (var companyRegex in companyRegExes)
            {
                var matchedCompany = companies.Where(company => Regex.IsMatch(company.Name, companyRegex)).FirstOrDefault();
                if (matchedCompany != null)
                {
                    logger.LogInformation("Use CompanyId of first matching company: {CompanyName} (ID: {CompanyId})",
                        matchedCompany.Name, matchedCompany.Id);
                    CompanyId = matchedCompany.Id;
                    break;
                }
            }
        }
    }

    public async Task<TResponse> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken)
        where TResponse : new()
    {
        // Each HTML parse failure switches servers while the counter is 0 or 1. So at most three
        // requests are made: first server, alternative, first server again; then the exception is
        // rethrown.
        int retryCounter = 0;
        TResponse response;
        while (true)
        {
            using var responseMessage = await DoSendAction(
                serverAddress =>
                    GetAsync($"{serverAddress}/ODataV4/{endpoint}", cancellationToken)
            );

            var stream = await responseMessage.Content.ReadAsStreamAsync(cancellationToken);
            try
            {
                // DoSendAction has already rejected non-success statuses. A JSON null body yields
                // a new TResponse.
                response = await JsonSerializer.DeserializeAsync<TResponse>(
                    stream,
                    cancellationToken: cancellationToken)
                    ?? new TResponse();
            }
            catch (JsonException ex) when (ex.Message.StartsWith(PARSE_EXCEPTION_MESSAGE_START_OF_HTML_RESPONSE))
            {
                // potential solution to cover errors on empty/invalid response, that occur when utilizing
                // server configurations with a secondary server, was an additional attempt alternative https server,
                // and a fallback on original included http server
                //
                // Note that the deserialization error occurs when the there's an issue with the credentials and
                // a redirection to a login page on the server occurs
                // however any further retries can be tried on the same server, it's just credentials that are wrong
                // this mistake in utilizing the Business Central Web Client Login title, to log into the BC Management
                // webservice

                // if no prior retries occured and there is an alternative server configured, swap to that server and
                // attempt the fallback
                if (retryCounter <= 1 && GetAlternativeServerAddress() != null)
                {
                    // swap server configuration
                    SwitchToAlternativeServerAddress();
                    
                    logger.LogInformation(
                        "Switched to alternative server address (after parsing issue): {ServerAddress}",
                        ActiveServerAddress);
                    retryCounter++;

                    // Retries on the server just switched to, and that switch stays in effect for
                    // later calls.
                    continue;
                }
                
                throw;
            }

            break;
        }

        return response;
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string endpoint, TRequest request,
        CancellationToken cancellationToken)
        where TResponse : new()
    {
        // Same switching limit as GetAsync: at most three posts, ending on the first server.
        int retryCounter = 0;
        TResponse response;
        while (true)
        {
            // Each retry sends the whole request again, with the authentication details injected
            // anew.
            using var httpResponse = await this.PostAsyncImp(endpoint, request, cancellationToken);

            var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken);
            try
            {
                response = await JsonSerializer.DeserializeAsync<TResponse>(
                    stream,
                    cancellationToken: cancellationToken)
                    ?? new TResponse();
            }
            catch (JsonException ex) when (ex.Message.StartsWith(PARSE_EXCEPTION_MESSAGE_START_OF_HTML_RESPONSE))
            {
                // potential solution to cover errors on empty/invalid response, that occur when utilizing
                // server configurations with a secondary server, was an additional attempt alternative https server,
                // and a fallback on original included http server
                //
                // Note that the deserialization error occurs when the there's an issue with the credentials and
                // a redirection to a login page on the server occurs
                // however any further retries can be tried on the same server, it's just credentials that are wrong
                // this mistake in utilizing the Business Central Web Client Login title, to log into the BC Management
                // webservice

                // if no prior retries occured and there is an alternative server configured, swap to that server and
                // attempt the fallback
                if (retryCounter <= 1 && GetAlternativeServerAddress() != null)
                {
                    // swap server configuration
                    SwitchToAlternativeServerAddress();
                    
                    logger.LogInformation(
                        "Switched to alternative server address (after parsing issue): {ServerAddress}",
                        ActiveServerAddress);
                    retryCounter++;

                    continue;
                }
                
                throw;
            }
            
            break;
        }

        return response;
    }

    public async Task PostAsync<TRequest>(string endpoint, TRequest request, CancellationToken cancellationToken)
    {
        // The body is never read, so an HTML reply with a success status is accepted here without
        // the server switching of the typed overload.
        using var responseMessage = await this.PostAsyncImp(endpoint, request, cancellationToken);
    }

    private async Task<HttpResponseMessage> PostAsyncImp<TRequest>(string endpoint, TRequest request, 
        CancellationToken cancellationToken)
    {
        // Writes the credentials into the caller's own request object before serialization.
        // Missing settings are sent as empty strings.
        if (request is AuthenticatedRequest authRequest)
        {
            // inject auth details into request payload
            authRequest.Authentication = new AuthenticatedRequest.AuthenticationDetails
            {
                MachineGroup = Options.MachineGroup ?? "",
                AuthenticationToken = Options.SharedSecret ?? ""
            };
        }

        // Requests use the BCOData serializer options, whereas responses are read with the
        // serializer defaults.
        var responseMessage = await DoSendAction(serverAddress =>
                this.PostAsJsonAsync(
                    $"{serverAddress}/ODataV4/{endpoint}",
                    request,
                    JsonSerializerOptionsDefaults.BCOData,
                    cancellationToken: cancellationToken)
            );

        responseMessage.EnsureSuccessStatusCode();

        return responseMessage;
    }

    /// <summary>
    /// Executes an operation against BCOP API, retrying at most max tries many times in case of a failure.
    /// </summary>
    /// <param name="opExecutionCode">Boolean returning code to be executed until it's returning true</param>
    /// <param name="actionDescription">Description of the executed action for logging purposes</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="maxTries">Max tries to execute against BCOP API</param>
    /// <param name="throwIfUnsuccessful">Whether all requests have failed</param>
    /// <param name="callerName">Name of the method calling this operation</param>
    public async Task ExecuteOperationWithRetries(Func<Task> opExecutionCode, string actionDescription,
        CancellationToken cancellationToken, int maxTries = 7, bool throwIfUnsuccessful = false,
        [CallerMemberName] string callerName = nameof(ExecuteOperationWithRetries))
    {
        int tries = 0;
        bool reportedToServer = false;
        // Any exception counts as a failed attempt, including a cancellation raised by the
        // operation itself.
        while (!reportedToServer)
        {
            try
            {
                tries++;
                await opExecutionCode();
                reportedToServer = true;
                if (tries >= 1)
                {
                    logger.LogDebug("[{CallerName}] Did {ActionDescription} on attempt {AttemptCount}", callerName, actionDescription, tries);
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(
                    "[{CallerName}] Can not {ActionDescription}; BCOP Management Server seems to be unreachable (attempt {AttemptCount}): {Message}",
                    callerName, actionDescription, tries, ex.Message);
                // This is checked only after a failure, and tries starts at 1. A maxTries below 1
                // is therefore never reached, and no attempt count ends the loop.
                if (tries == maxTries)
                {
                    // Without throwIfUnsuccessful the method returns normally, so the caller
                    // cannot tell success from giving up.
                    if (throwIfUnsuccessful)
                    {
                        logger.LogWarning(
                            "[{CallerName}] Can not {ActionDescription}; BCOP Management Server seems to be unreachable (made {AttemptCount} attempts): {Message}",
                            callerName, actionDescription, tries, ex.Message);
                        throw;
                    }
                    
                    logger.LogError(
                        "[{CallerName}] Can not {ActionDescription}; BCOP Management Server seems to be unreachable (made {AttemptCount} attempts): {Message}",
                        callerName, actionDescription, tries, ex.Message);
                    return;
                }

                // The first argument grows with each failure: 3000 after the first, 18000 after
                // the sixth with the default of 7 tries. No wait follows the last attempt.
                await Delay.Random(3000 * tries, 100, cancellationToken);
            }
        }
    }
    
    private async Task<HttpResponseMessage> DoSendAction(Func<string, Task<HttpResponseMessage>> action)
    {
        // With no active address the other one is used. Only when both are missing does this
        // throw.
        if (ActiveServerAddress == null)
        {
            if (GetAlternativeServerAddress() == null)
            {
                throw new Exception("No valid BCOP Management Server address configured.");
            }
            
            SwitchToAlternativeServerAddress();
        }

        // Exceptions from the send itself, such as connection failures, are outside the try below
        // and propagate without failover.
        var response = await action.Invoke(ActiveServerAddress);

        try
        {
            // Only non-success statuses reach the handler below. 401 and 400 propagate without
            // trying the other server.
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex) when (
            (
                response.StatusCode != System.Net.HttpStatusCode.Unauthorized &&
                response.StatusCode != System.Net.HttpStatusCode.BadRequest
            )
            || ex.InnerException is SocketException
        )
        {
            if (GetAlternativeServerAddress() == null)
            {
                throw;
            }
            
            bool rethrow = true;
            // Makes one attempt on the other server. The active server is switched only if that
            // attempt succeeds.
            response.Dispose();
            response = await action.Invoke(GetAlternativeServerAddress());

            // if alternative server worked fine, switch permanently
            try
            {
                response.EnsureSuccessStatusCode();
                SwitchToAlternativeServerAddress();
                logger.LogInformation("Switched to alternative server address: {ServerAddress}",
                    ActiveServerAddress);
                rethrow = false;
            }
            catch
            {
                // ignore
                response.Dispose();
            }

            if (rethrow)
            {
                // Rethrows the first server's exception, not the alternative's, and the active
                // server stays unchanged.
                throw;
            }
        }


        return response;
    }
}
