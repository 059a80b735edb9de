using BriteNor.BCOP.Services.Jobs;

namespace BCOP.Tests;

public class ServicesTests
{
    [Fact]
    public void JobApiVersionAttribute_adds_the_minimal_major_and_rejects_lower_majors()
    {
        Assert.Equal([7, 8, 9], new JobApiVersionAttribute("7.1", [9, 8, 9]).SupportedMajorVersions.ToArray());
        Assert.Equal([7, 8, 9], new JobApiVersionAttribute("7.1", "9,8,9").SupportedMajorVersions.ToArray());
        Assert.Equal([7], new JobApiVersionAttribute("7.1").SupportedMajorVersions.ToArray());

        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", [6]));
        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", "6"));
        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", "8,"));
    }
}
