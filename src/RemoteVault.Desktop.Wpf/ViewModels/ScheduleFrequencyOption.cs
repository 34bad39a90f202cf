/*
 * Immutable option items for schedule pickers: frequency and weekday options pair an id with
 * display text, while month-day options derive their text from the number, so 15 shows as "15".
 */
namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed class ScheduleFrequencyOption
{
    public ScheduleFrequencyOption(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }
}

public sealed class WeekdayOption
{
    public WeekdayOption(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }
}

public sealed class MonthDayOption
{
    public MonthDayOption(int value)
    {
        Value = value;
        DisplayName = value.ToString();
    }

    public int Value { get; }
    public string DisplayName { get; }
}
