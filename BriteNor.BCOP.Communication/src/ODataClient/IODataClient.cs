/*
 * Declares the client contract for company-scoped OData GET and POST calls against the active
 * server, plus a retry helper.
 */
using System.Runtime.CompilerServices;

namespace BriteNor.BCOP.Communication.ODataClient;

public interface IODataClient {
	bool IsInitialized { get; }

	string CompanyId { get; }

	string ActiveServerHostname { get; }

	/// <summary>
	/// Must complete before CompanyId is read; IsInitialized reports whether that has happened.
	/// </summary>
	Task InitCompanyId(CancellationToken cancellationToken);

	Task<TResponse> GetAsync<TResponse>(
		string endpoint,
		CancellationToken cancellationToken) where TResponse : new();

	Task<TResponse> PostAsync<TRequest, TResponse>(
		string endpoint,
		TRequest request, CancellationToken cancellationToken) where TResponse : new();

	Task PostAsync<TRequest>(
		string endpoint,
		TRequest request,
		CancellationToken cancellationToken);

	/// <summary>
	/// When callerName is omitted, the compiler fills it with the calling member's name, so callers
	/// normally pass only the operation, description and token.
	/// </summary>
	Task ExecuteOperationWithRetries(
		Func<Task> opExecutionCode,
		string actionDescription,
		CancellationToken cancellationToken,
		int maxTries = 7,
		bool throwIfUnsuccessful = false,
		[CallerMemberName] string callerName = nameof(ExecuteOperationWithRetries));
}
