using System;
using Xunit;

public class PlanTests
{
    static readonly DateTime Monday = new DateTime(2030, 3, 4);

    static Plan Make(int rec, DateTime done) { return new Plan { Enabled = true, StartDate = Monday, Hour = 8, Minute = 30, Rec = rec, Every = 3, Days = (1 << 0) | (1 << 4), Done = done }; }

    [Fact]
    public void EachRecurrenceMatchesItsDaysFromTheStartDate()
    {
        Assert.True(Make(0, default(DateTime)).Matches(Monday));
        Assert.False(Make(0, default(DateTime)).Matches(Monday.AddDays(1)));
        Assert.True(Make(1, default(DateTime)).Matches(Monday.AddDays(6)));
        Assert.False(Make(1, default(DateTime)).Matches(Monday.AddDays(4)));
        Assert.True(Make(2, default(DateTime)).Matches(Monday.AddDays(4)));     // Friday
        Assert.False(Make(2, default(DateTime)).Matches(Monday.AddDays(2)));    // Wednesday
        Assert.True(Make(3, default(DateTime)).Matches(new DateTime(2030, 5, 4)));
        Assert.False(Make(3, default(DateTime)).Matches(new DateTime(2030, 5, 5)));
        Assert.False(Make(1, default(DateTime)).Matches(Monday.AddDays(-3)));
    }

    [Fact]
    public void NextIsTheFirstSlotAfterTheLastRunAMissedOneIncluded()
    {
        // Done on Monday evening: the next slots are Thursday (every 3 days), Friday (weekdays), 4 April (monthly).
        DateTime done = Monday.AddHours(20);
        Assert.Equal(Monday.AddDays(3).AddHours(8.5), Make(1, done).Next());
        Assert.Equal(Monday.AddDays(4).AddHours(8.5), Make(2, done).Next());
        Assert.Equal(new DateTime(2030, 4, 4, 8, 30, 0), Make(3, done).Next());
        // Run on its day already: a one-off has no slot left.
        Assert.Null(Make(0, done).Next());
        // Enabled before its slot: the one-off is due even once its time is past (missed while closed).
        Assert.Equal(Monday.AddHours(8.5), Make(0, Monday.AddHours(7)).Next());
        // Never enabled: only what comes after now.
        Plan trial = Make(0, default(DateTime));
        trial.StartDate = DateTime.Today.AddDays(-1);
        Assert.Null(trial.Next());
        trial.Enabled = false;
        trial.StartDate = DateTime.Today.AddDays(2);
        Assert.Null(trial.Next());
    }
}
