/*
 * Tests EventReminderSystem by calling its private Timer_Elapsed through reflection instead of
 * waiting for its timer. The first test feeds events straight in, with a callback that collects
 * the posted texts. The second goes through CalendarTab, adding events to its private list and
 * calling Init twice. It then checks that the replaced system's timer is disabled and that each
 * due reminder reaches the channel exactly once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using App;
using Core;
using Shared;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class ReminderTests
    {
        [Fact]
        public void ReminderIsPostedOnceOnItsOffsetDay()
        {
            var now = DateTime.Now;
            // Tomorrow at the current minute with seconds dropped, so an offset of -1 falls on
            // today and an offset of 0 does not.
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

            // Two ticks in a row must still post once. The offset-0 event is not due today, and
            // the event without ReminderText posts nothing.
            tick.Invoke(reminders, new object[] { null, null });
            tick.Invoke(reminders, new object[] { null, null });
            reminders.Stop();

            Assert.Equal(new[] { "Morgen Stream!" }, posted);
        }

        [Fact]
        public async Task AfterARestartOneSystemPostsEveryReminderDueAtOnce()
        {
            var configTab = new ConfigTab();
            using var chatTab = new ChatTab(configTab);
            using var calendar = new CalendarTab();
            using var viewer = new Viewer("viewer");
            await configTab.chatClient.ConnectAsync("token", "chatbot", "streamer");
            var events = (List<StreamEvent>)typeof(CalendarTab).GetField("events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calendar);
            // Both events are at the current time with offset 0, so both are due on the same tick.
            events.Add(new() { DateTime = DateTime.Now, ReminderText = "Heute Koop Abend", ReminderOffsets = { 0 }, ReminderIntervalMinutes = 1 });
            events.Add(new() { DateTime = DateTime.Now, ReminderText = "Turnier startet gleich", ReminderOffsets = { 0 }, ReminderIntervalMinutes = 1 });
            var system = typeof(CalendarTab).GetField("reminderSystem", BindingFlags.NonPublic | BindingFlags.Instance);
            var timer = typeof(EventReminderSystem).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);

            calendar.Init(configTab.chatClient, "streamer");
            var first = (System.Timers.Timer)timer.GetValue(system.GetValue(calendar));
            // A second Init, as when the bot is started again, replaces the reminder system that
            // the first Init made.
            calendar.Init(configTab.chatClient, "streamer");
            typeof(EventReminderSystem).GetMethod("Timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(system.GetValue(calendar), new object[] { null, null });
            // Waits up to three seconds for the second reminder to reach the channel.
            for (int i = 0; i < 30 && viewer.Count("Turnier") == 0; i++) await Task.Delay(100);
            ((EventReminderSystem)system.GetValue(calendar)).Stop();
            configTab.chatClient.Disconnect();

            // The first system's timer must be off, or it would post the same reminders a second
            // time.
            Assert.False(first.Enabled);
            // Each reminder is heard exactly once, so only one system posted.
            Assert.Equal(new[] { 1, 1 }, new[] { viewer.Count(":Heute Koop Abend"), viewer.Count(":Turnier startet gleich") });
        }
    }
}
