/*
 * Numbers the remote endpoints, grouping agent services from 0x40 and tool services from 0x80.
 */
namespace BriteNor.BCOP.Communication;

public enum Endpoint {
	Company = 0,

	/// <summary>
	/// Each following member takes the previous value plus one, so inserting a member mid-group
	/// shifts every later number in that group.
	/// </summary>
	AgentServices_CheckAuthenticatedConnection = 0x40, // 64
	AgentServices_RegisterAgent,                       // 65
	AgentServices_KeepAlive,                           // 66
	AgentServices_ReportAgentStopping,                 // 67
	AgentServices_ReportAgentStopped,                  // 68
	AgentServices_RequestNextJob,                      // 69
	AgentServices_GetJobFiles,                         // 70
	AgentServices_ReportJobOutput,                     // 71
	AgentServices_MarkJobCompleted,                    // 72
	AgentServices_RegisterServerInstances,             // 73
	AgentServices_RegisterServerInstancesPartial,      // 74
	AgentServices_RegisterLongRunningQueries,          // 75
	AgentServices_DoPluginRequest,                     // 76

	/// <summary>
	/// Numbering restarts here, keeping tool services out of the agent block's range.
	/// </summary>
	ToolServices_CheckConnection = 0x80, // 128
	ToolServices_UploadLicense,          // 129 
	ToolServices_UploadApp,              // 130
	ToolServices_UploadAppEx,            // 131
}
