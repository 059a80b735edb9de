using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Communication.Operations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers;

public class CheckConnectionWorker : BackgroundService
{
    private readonly ILogger<CheckConnectionWorker> _logger;
    private readonly IBcopClientInfoProvider _agentInfoProvider;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IODataOperationFactory _operationFactory;

    public CheckConnectionWorker(
        ILogger<CheckConnectionWorker> logger,
        IBcopClientInfoProvider agentInfoProvider,
        IHostApplicationLifetime hostApplicationLifetime,
        IODataOperationFactory operationFactory)
    {
        _logger = logger;
        _agentInfoProvider = agentInfoProvider;
        _hostApplicationLifetime = hostApplicationLifetime;
        _operationFactory = operationFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When shutdown is already requested, no request is sent, but the host is still stopped so
        // the console run ends.
        if (stoppingToken.IsCancellationRequested)
        {
            _hostApplicationLifetime.StopApplication();
            return;
        }

        await CheckConnection(stoppingToken);

        // Called after success and after failure alike, because CheckConnection never throws. This
        // is what lets RunConsoleAsync return.
        _hostApplicationLifetime.StopApplication();
    }

    private async Task CheckConnection(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Running {AgentName} v{AgentVersion}", _agentInfoProvider.Name, _agentInfoProvider.Version);
            _logger.LogInformation("{ProductName} - {CopyrightNotice}", _agentInfoProvider.Product, _agentInfoProvider.Copyright);

            // The company id is initialised on the shared client before the operation is created
            // and posted.
            await _operationFactory.Client.InitCompanyId(cancellationToken);
            var request = new CheckAuthenticatedConnection.Request();
            var response = await
                _operationFactory.Create<CheckAuthenticatedConnection>().PostAsync(request, cancellationToken);
            // A response without ServerInfo is logged as "Unknown BCOP server" rather than
            // failing.
            var serverDetails = response.Value.ServerInfo?.ToString() ?? "Unknown BCOP server";

            _logger.LogInformation("Connected to: {serverResponse}", serverDetails);
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation, so an interrupted check is reported as a failure
            // with exit code -1.
            _logger.LogError("Unable to connect to server: {message}", ex.Message);
            Environment.ExitCode = -1;
        }
    }
}
