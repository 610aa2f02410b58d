/*
 * Tests UserCardViewModel, the Admin page's model of one person. The tests cover the quick fills
 * of daily limits, the round trip from limits, allowed hours and app rules to the card and back,
 * and edits typed on the card. The helpers build a card with the same limit every day, list a
 * week's limits Sunday first, and flatten a window into its four numbers.
 */
using TimeControl.Admin;
using TimeControl.Shared;

namespace TimeControl.Tests;

/// <summary>The Admin person page's quick fills and its round trip to and from UserLimitSettings.</summary>
public class AdminViewModelTests
{
    private static UserCardViewModel Card(int minutes)
    {
        var card = new UserCardViewModel();
        card.ApplyWeekdayLimits(WeekdayMinuteLimits.FromUniform(minutes));
        return card;
    }

    /// <summary>
    /// Index 0 is Sunday, so an expected array reads Sunday through Saturday.
    /// </summary>
    private static int[] Week(WeekdayMinuteLimits l) =>
        new[] { l.Sunday, l.Monday, l.Tuesday, l.Wednesday, l.Thursday, l.Friday, l.Saturday };

    private static (int, int, int, int) Times(TimeWindow w) => (w.StartHour, w.StartMinute, w.EndHour, w.EndMinute);

    [Fact]
    public void Fills_set_all_week_sun_to_thu_and_fri_sat()
    {
        var card = Card(10);
        // With every day at 10, FillWeekdays(90) sets Sunday through Thursday to 90 and leaves
        // Friday and Saturday at 10.
        card.FillWeekdays(90);
        Assert.Equal(new[] { 90, 90, 90, 90, 90, 10, 10 }, Week(card.ToWeekdayLimits()));

        // FillWeekend covers Friday and Saturday, the last two slots of the Sunday-first array.
        card.FillWeekend(200);
        Assert.Equal(new[] { 90, 90, 90, 90, 90, 200, 200 }, Week(card.ToWeekdayLimits()));
        // TodayLimitMinutes must follow the fills and match today's entry in the limits built from
        // the card.
        Assert.Equal(card.ToWeekdayLimits().GetFor(DateTime.Today.DayOfWeek), card.TodayLimitMinutes);

        card.FillAllDays(30);
        Assert.Equal(new[] { 30, 30, 30, 30, 30, 30, 30 }, Week(card.ToWeekdayLimits()));
    }

    [Fact]
    public void Settings_round_trip_through_the_card()
    {
        // Each neighbour differs and Thursday is 0, so a shifted, swapped or dropped day would
        // fail the comparison.
        var limits = new WeekdayMinuteLimits { Sunday = 60, Monday = 45, Tuesday = 45, Wednesday = 30, Thursday = 0, Friday = 180, Saturday = 240 };
        var hours = new AllowedHoursSettings
        {
            Enabled = true,
            Windows =
            {
                new TimeWindow { StartHour = 8, StartMinute = 0, EndHour = 12, EndMinute = 30 },
                new TimeWindow { StartHour = 22, StartMinute = 15, EndHour = 6, EndMinute = 0 }
            }
        };
        var rules = new List<AppRule>
        {
            new() { ExecutableName = "Roblox.exe", DisplayName = "Roblox", Mode = AppRuleMode.AlwaysBlocked },
            new() { ExecutableName = "chrome.exe", Mode = AppRuleMode.BlockedDuringWindows, Windows = { new TimeWindow { StartHour = 17, EndHour = 19 } } },
            new() { ExecutableName = "WhatsApp.exe", DisplayName = "WhatsApp", Mode = AppRuleMode.AllowedOnlyDuringWindows, Windows = { new TimeWindow { StartHour = 18, StartMinute = 45, EndHour = 20 } } }
        };

        var card = new UserCardViewModel();
        card.ApplyWeekdayLimits(limits);
        card.ApplyAllowedHours(hours);
        card.ApplyAppRules(rules);

        Assert.Equal(Week(limits), Week(card.ToWeekdayLimits()));
        // The card shows window times as hour:minute text, so 22 and 15 read as "22:15".
        Assert.Equal("22:15", card.AllowedWindows[1].Start);

        var back = card.ToAllowedHours();
        Assert.True(back.Enabled);
        Assert.Equal(hours.Windows.Select(w => w.Label), back.Windows.Select(w => w.Label));

        var backRules = card.ToAppRules();
        Assert.Equal(rules.Select(r => (r.ExecutableName, r.DisplayName, r.Mode)), backRules.Select(r => (r.ExecutableName, r.DisplayName, r.Mode)));
        Assert.Equal(rules.Select(r => string.Join(",", r.Windows.Select(w => w.Label))), backRules.Select(r => string.Join(",", r.Windows.Select(w => w.Label))));
    }

    [Fact]
    public void Edits_on_the_card_reach_the_settings()
    {
        var card = Card(120);
        // Empty allowed-hours settings still leave one window on the card, and that window starts
        // at 8:00 (see the first assertion below).
        card.ApplyAllowedHours(new AllowedHoursSettings());
        card.AllowedHoursEnabled = true;
        card.AllowedWindows[0].End = "20:30";
        // "7:5x" is not a valid time; the assertion on the second window expects it to come back
        // as 8:00.
        card.AllowedWindows.Add(new TimeWindowViewModel { Start = "7:5x", End = "21:00" });

        // Added from the picker as Always blocked, then switched: the rule gets a window to type into.
        var rule = new AppRuleViewModel { ExecutableName = " game.exe ", Mode = AppRuleMode.AlwaysBlocked };
        card.AppRules.Add(rule);
        rule.Mode = AppRuleMode.BlockedDuringWindows;
        rule.Windows[0].Start = "17:30";
        rule.Windows[0].End = "19:00";
        var always = new AppRuleViewModel { ExecutableName = "tiktok.exe", Mode = AppRuleMode.AlwaysBlocked };
        always.EnsureDefaultWindow();
        card.AppRules.Add(always);

        var hours = card.ToAllowedHours();
        Assert.True(hours.Enabled);
        Assert.Equal((8, 0, 20, 30), Times(hours.Windows[0]));
        // The unreadable start "7:5x" became 8:00, while the valid end 21:00 was kept.
        Assert.Equal((8, 0, 21, 0), Times(hours.Windows[1]));

        var rules = card.ToAppRules();
        Assert.Equal("game.exe", rules[0].ExecutableName);
        Assert.Null(rules[0].DisplayName);
        Assert.Equal(AppRuleMode.BlockedDuringWindows, rules[0].Mode);
        Assert.Equal((17, 30, 19, 0), Times(Assert.Single(rules[0].Windows)));
        // EnsureDefaultWindow gave this Always blocked rule a window on the card, yet the saved
        // rule has none.
        Assert.Empty(rules[1].Windows);
    }
}
