/*
 * Checks the worker's result policy against a table of engine outcomes, and checks that the worker
 * executable fails with exit code 2 on bad command lines.
 */
using System.Diagnostics;
using IxneVik.EngineWorker;

namespace IxneVik.Tests;

public class WorkerTests
{
    /// <summary>
    /// Each row holds the error code, engine verdict, detection label and warnings flag, then the
    /// expected result and whether it is trusted. Heuristics labels for limits, encryption or
    /// broken executables count as incomplete, while an empty, overlong or multi-line label counts
    /// as an error.
    /// </summary>
    public static TheoryData<int, int, string?, bool, string, bool> Outcomes => new()
    {
        // Clean needs verdict 0 or 1, no label, no error and no warning.
        { 0, 0, null, false, "clean", true },
        { 0, 1, null, false, "clean", true },
        { 0, 0, null, true, "incomplete", false },
        { 5, 0, null, false, "incomplete", false },
        { 0, 0, "Some.Name", false, "error", false },
        // Infected with warnings or an error is still infected, but untrusted.
        { 0, 2, "Some.Name", false, "infected", true },
        { 0, 2, "Some.Name", true, "infected", false },
        { 0, 2, "Heuristics.Limits.Exceeded", false, "incomplete", false },
        { 0, 2, "Heuristics.Encrypted.Zip", false, "incomplete", false },
        { 0, 2, "Heuristics.Broken.Executable", false, "incomplete", false },
        { 0, 3, null, false, "incomplete", false },
        { 0, 2, "", false, "error", false },
        { 0, 2, new string('a', 513), false, "error", false },
        { 0, 2, "Some\nName", false, "error", false },
        { 0, 4, null, false, "error", false },
        { 0, -1, null, false, "error", false },
    };

    [Theory]
    [MemberData(nameof(Outcomes))]
    public void ClassifyAppliesTheResultRules(int error, int verdict, string? label, bool warnings, string result, bool trusted) =>
        Assert.Equal((result, trusted), ResultPolicy.Classify(error, verdict, label, warnings));

    [Theory]
    [InlineData("--library=/a", "--database=/b", "--temp=/c")]
    [InlineData("--library=/a", "--library=/a", "--database=/b", "--temp=/c")]
    public void WorkerFailsClosedOnBadArguments(params string[] arguments)
    {
        var start = new ProcessStartInfo(DevSetup.Config.WorkerPath!, arguments) { RedirectStandardError = true };
        using var worker = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so the worker cannot stall on a
        // full stderr buffer.
        var error = worker.StandardError.ReadToEnd();
        worker.WaitForExit();
        Assert.Equal(2, worker.ExitCode);
        Assert.Contains("phase=configuration", error);
    }
}
