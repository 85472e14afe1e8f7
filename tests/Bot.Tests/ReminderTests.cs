using System;
using System.Collections.Generic;
using System.Reflection;
using Core;
using Shared;
using Xunit;

namespace Bot.Tests
{
    public class ReminderTests
    {
        [Fact]
        public void ReminderIsPostedOnceOnItsOffsetDay()
        {
            var now = DateTime.Now;
            var tomorrow = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddDays(1);
            var events = new List<StreamEvent>
            {
                new() { Title = "Morgen", DateTime = tomorrow, ReminderText = "Morgen Stream!", ReminderOffsets = { -1 }, ReminderIntervalMinutes = 1 },
                new() { Title = "Nur am Tag", DateTime = tomorrow, ReminderText = "Heute Stream!", ReminderOffsets = { 0 }, ReminderIntervalMinutes = 1 },
                new() { Title = "Ohne Text", DateTime = tomorrow, ReminderOffsets = { -1 }, ReminderIntervalMinutes = 1 }
            };
            var posted = new List<string>();
            var reminders = new EventReminderSystem(events, posted.Add);
            var tick = typeof(EventReminderSystem).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);

            tick.Invoke(reminders, new object[] { null, null });
            tick.Invoke(reminders, new object[] { null, null });
            reminders.Stop();

            Assert.Equal(new[] { "Morgen Stream!" }, posted);
        }
    }
}
