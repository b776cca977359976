// Stands in for the GameAnalytics service: DesignEvent prints the event instead of sending it.
using System;
using System.Globalization;

public static class GameAnalytics
{
    public static void DesignEvent(string eventName, double value, object area = null)
    {
        Console.WriteLine("analytics: " + eventName + " " + value.ToString(CultureInfo.InvariantCulture));
    }
}
