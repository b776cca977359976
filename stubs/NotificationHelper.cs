// Stands in for the device's local notifications: what is scheduled is kept in a list and printed, and cancelling
// removes it (matched by id and type, as the device does).
using System;
using System.Collections.Generic;

public static class NotificationHelper
{
    public class Notification
    {
        public string title;
        public string message;
        public int seconds;
        public int id;
        public string type;
    }

    public static List<Notification> scheduled = new List<Notification>();

    public static void ScheduleNotification(string title, string message, int seconds, int id, string type)
    {
        scheduled.RemoveAll(n => n.id == id && n.type == type);
        scheduled.Add(new Notification { title = title, message = message, seconds = seconds, id = id, type = type });
        Console.WriteLine("notification scheduled in " + seconds + " s: " + title + ": " + message);
    }

    public static void CancelNotification(string title, string message, int id, string type)
    {
        if (scheduled.RemoveAll(n => n.id == id && n.type == type) > 0)
        {
            Console.WriteLine("notification cancelled: " + title + ": " + message);
        }
    }
}
