/*
 * Checks that a CalendarTab built over an unparsable events.json shows one dialog captioned
 * "Fehler" and copies the broken text unchanged to events.json.bak.
 */
using System.IO;
using App;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class CalendarTests
    {
        [Fact]
        public void UnreadableEventsFileIsReportedAndKeptAside()
        {
            File.WriteAllText("events.json", "[{ kaputt");
            using var ui = new Ui();
            using (new CalendarTab()) { }
            File.Delete("events.json");

            Assert.Equal(new[] { "Fehler" }, ui.Dialogs);
            Assert.Equal("[{ kaputt", File.ReadAllText("events.json.bak"));
        }
    }
}
