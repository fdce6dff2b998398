/// <summary>
/// Checks the command-line entry: no arguments gives exit code 2 with usage on standard error, and
/// a model path that does not exist gives exit code 2 with an error naming that path.
/// </summary>
public class StartTests
{
    [Fact]
    public void WithoutArgumentsPrintsUsageAndWithMissingModelSaysSo()
    {
        var usage = TestModels.Run();
        Assert.Equal(2, usage.ExitCode);
        Assert.Contains("Usage: SectionBrepExtractor", usage.Error);

        var missing = Path.Combine(TestModels.NewFolder(), "missing.SLDASM");
        var run = TestModels.Run(missing, TestModels.NewFolder());
        Assert.Equal(2, run.ExitCode);
        Assert.Contains($"Part does not exist: {missing}", run.Error);
    }
}
