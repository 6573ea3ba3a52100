/*
 * Decides whether dark mode applies at a local hour. Equal start and end hours mean never, and a
 * start after the end wraps midnight: 22 and 6 cover hours 22–23 and 0–5.
 */
namespace ZENVEVAN.Core.Services;

public static class ThemeSchedule
{
    public static bool IsDarkAt(DateTime localTime, int darkStartHour, int darkEndHour)
    {
        if (darkStartHour == darkEndHour)
        {
            return false;
        }

        var hour = localTime.Hour;
        if (darkStartHour < darkEndHour)
        {
            return hour >= darkStartHour && hour < darkEndHour;
        }

        return hour >= darkStartHour || hour < darkEndHour;
    }
}
