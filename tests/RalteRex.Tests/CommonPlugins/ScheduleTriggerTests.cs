/*
 * Checks a schedule trigger's window in minutes of the day. One test builds windows around the
 * current local time, including an inverted one. The other checks, on a fixed Sunday, that a
 * window crossing midnight counts only when it starts on a listed day.
 */
using RalteRex.CommonPlugins.Triggers.Schedule;

namespace RalteRex.Tests.CommonPlugins;

public class ScheduleTriggerTests
{
    private static ScheduleTriggerModel Schedule(int from, int to, params DayOfWeek[] days) =>
        new(new ScheduleTriggerConfig { Id = Guid.NewGuid(), FromMinutes = from, ToMinutes = to, Days = days.Select(d => (int)d).ToList() }, new FakeCamera());

    [Fact]
    public void Fires_inside_its_window_and_not_outside()
    {
        var now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
        // Wraps the offset into 0–1439. The second modulo handles negative values, so At(-1) at
        // 00:00 gives 1439.
        int At(int offset) => ((now + offset) % 1440 + 1440) % 1440;

        var inside = Schedule(At(-1), At(2));
        // The window starts five minutes ahead, so it is still closed when the trigger is created.
        var outside = Schedule(At(5), At(10));
        Assert.True(inside.Result);
        Assert.False(outside.Result);

        outside.InvertOutput = true;
        // The tick makes the trigger re-evaluate after InvertOutput has changed.
        outside.OnTick100Ms();
        Assert.True(outside.Result);
    }

    [Fact]
    public void A_window_past_midnight_belongs_to_the_day_it_starts_on()
    {
        var sundayNights = Schedule(22 * 60, 2 * 60, DayOfWeek.Sunday);
        var sunday = new DateTime(2026, 3, 1); // a Sunday

        Assert.True(sundayNights.IsActiveAt(sunday.AddHours(23)));
        // Monday 01:00 is inside Sunday's 22:00–02:00 window. At 02:00 the window has closed.
        // Sunday 01:00 and Monday 23:00 belong to windows that start on unlisted days.
        Assert.True(sundayNights.IsActiveAt(sunday.AddHours(24 + 1)));
        Assert.False(sundayNights.IsActiveAt(sunday.AddHours(24 + 2)));
        Assert.False(sundayNights.IsActiveAt(sunday.AddHours(1)));
        Assert.False(sundayNights.IsActiveAt(sunday.AddHours(24 + 23)));
    }
}
