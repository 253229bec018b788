/*
 * Drives TrialService through its states using a file store and a movable clock. The tests rebuild
 * the service over the same trials.json to show what is saved. They check how days left are
 * rounded, that a second start changes nothing, and that moving the clock backwards gives no days
 * back.
 */
using PriraVia.Core.Licensing;

namespace PriraVia.Core.Tests;

public sealed class TrialTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("priravia-trial-").FullName;
    private DateTimeOffset _clock = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private TrialService Trials() => new(Path.Combine(_dir, "trials.json"), useRegistry: false, clock: () => _clock);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void TrialRunsFromNotStartedThroughActiveToExpired()
    {
        var trials = Trials();
        Assert.Equal(new TrialInfo(TrialStatus.NotStarted, 7, null), trials.Get("ocr", 7));
        // Starting with zero days does not start a trial.
        Assert.Equal(TrialStatus.NotStarted, trials.Start("ocr", 0).Status);

        var started = trials.Start("ocr", 7);
        Assert.Equal(new TrialInfo(TrialStatus.Active, 7, _clock.AddDays(7)), started);

        _clock = _clock.AddDays(4.9);
        // 4.9 days into a 7-day trial leaves 2.1 days, reported as 3, so part of a day counts as a
        // whole day; a fresh service over the same file gives the same answer.
        Assert.Equal(3, Trials().Get("ocr", 7).DaysLeft);

        _clock = started.Ends!.Value;
        // At the exact end time the trial is Expired with 0 days, matching the seven-day case in
        // ExtensionManagerTests.
        Assert.Equal(new TrialInfo(TrialStatus.Expired, 0, started.Ends), Trials().Get("ocr", 7));
    }

    [Fact]
    public void SecondStartKeepsTheFirstDate()
    {
        var first = Trials().Start("ocr", 7);
        _clock = _clock.AddDays(3);

        // Three days later a second start keeps the first end, leaving 7 - 3 = 4 days.
        Assert.Equal(first.Ends, Trials().Start("ocr", 7).Ends);
        Assert.Equal(4, Trials().Get("ocr", 7).DaysLeft);
    }

    [Fact]
    public void TurningTheClockBackAddsNoDays()
    {
        var trials = Trials();
        trials.Start("ocr", 7);
        _clock = _clock.AddDays(5);
        Assert.Equal(2, trials.Get("ocr", 7).DaysLeft);

        // Net time is now one day after the earlier check, yet days left stay at 2, the value seen
        // five days in.
        _clock = _clock.AddDays(-4);

        Assert.Equal(2, trials.Get("ocr", 7).DaysLeft);
        // A fresh service over the same file also reports 2, so the later time already seen is not
        // lost when the service is rebuilt.
        Assert.Equal(2, Trials().Get("ocr", 7).DaysLeft);
    }
}
