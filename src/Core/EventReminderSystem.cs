/*
 * Posts each stream event's reminder text to chat on the days its day offsets select. The check
 * runs on a one-minute timer from construction until Stop. A set of sent keys keeps one interval
 * slot from being posted twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Shared;

namespace Core
{
    public class EventReminderSystem
    {
        private readonly List<StreamEvent> events;
        private readonly System.Action<string> sendToChat;
        private readonly System.Timers.Timer timer;
        private readonly HashSet<string> sentReminders = new();

        public EventReminderSystem(List<StreamEvent> events, System.Action<string> sendToChat)
        {
            // Kept by reference, so later changes to the caller's list show at the next tick.
            this.events = events;
            this.sendToChat = sendToChat;

            timer = new System.Timers.Timer(60000); // jede Minute prüfen
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var now = DateTime.Now;

            foreach (var ev in events)
            {
                if (ev.ReminderOffsets == null || ev.ReminderOffsets.Count == 0) continue;
                if (string.IsNullOrWhiteSpace(ev.ReminderText)) continue;

                // Basis-Reminder: gleiche Uhrzeit wie Event, um die Offset-Tage verschoben
                foreach (var offsetDays in ev.ReminderOffsets)
                {
                    
                    var targetDate = ev.DateTime.Date.AddDays(offsetDays);

                    // Wenn heute der Tag ist
                    if (targetDate == now.Date)
                    {
                        // With interval 15 at 10:37, 37 / 15 = 2 gives key Id_offset_10:2, shared
                        // by ticks 10:30 to 10:44.
                        string reminderKey = $"{ev.Id}_{offsetDays}_{now.Hour}:{now.Minute / ev.ReminderIntervalMinutes}";

                        if (!sentReminders.Contains(reminderKey))
                        {
                            // Prüfen, ob aktuelle Minute einem ReminderInterval entspricht
                            if ((now - ev.DateTime.AddDays(offsetDays)).TotalMinutes % ev.ReminderIntervalMinutes < 1)
                            {
                                sendToChat(ev.ReminderText);
                                sentReminders.Add(reminderKey);
                            }
                        }
                    }
                }
            }
        }

        public void Stop()
        {
            timer?.Stop();
        }
    }

}
