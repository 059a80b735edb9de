using System.Text.Json;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BCOP.Tests;

public class ModelsTests
{
    [Fact]
    public void JobType_travels_as_its_bare_name_through_BCOData()
    {
        var job = new AgentJob { AgentTaskId = 4, Type = (JobType)"TriggerRescan" };

        var json = JsonSerializer.Serialize(job, JsonSerializerOptionsDefaults.BCOData);
        var read = JsonSerializer.Deserialize<AgentJob>(json, JsonSerializerOptionsDefaults.BCOData)!;

        Assert.Contains("\"type\":\"TriggerRescan\"", json);
        Assert.Equal((JobType)"TriggerRescan", read.Type);
        Assert.Equal(JobType.None, JsonSerializer.Deserialize<AgentJob>("{\"type\":null}", JsonSerializerOptionsDefaults.BCOData)!.Type);
    }
}
