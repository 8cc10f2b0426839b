// Stand-in for Google's servers: alice@example.com's calendars (her primary one and "Sales Team").
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace GoogleStandIn
{
    public static partial class SampleDomain
    {
        static partial void SeedCalendar()
        {
            string alice = "alice@" + Domain;
            DateTime day = DateTime.Today.AddDays(-7);
            var primary = new StoredCalendar { id = alice, summary = alice };
            primary.events.Add(NewEvent("ev1001", "Weekly sales review", day.AddHours(9), day.AddHours(10), "Room 1", alice));
            // The recurring event has no time zone in Start or End; the Calendar API refuses to
            // create a recurring event without one.
            primary.events[0].Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;BYDAY=" + day.DayOfWeek.ToString().Substring(0, 2).ToUpperInvariant() };
            primary.events.Add(NewEvent("ev1002", "Lunch with Bob", day.AddDays(2).AddHours(12), day.AddDays(2).AddHours(13), "Cafe", alice));
            primary.events.Add(new Event
            {
                Id = "ev1003",
                Status = "confirmed",
                Summary = "Company holiday",
                Start = new EventDateTime { Date = day.AddDays(3).ToString("yyyy-MM-dd") },
                End = new EventDateTime { Date = day.AddDays(4).ToString("yyyy-MM-dd") },
                Creator = new Event.CreatorData { Email = alice },
                Organizer = new Event.OrganizerData { Email = alice }
            });

            var team = new StoredCalendar { id = "sales-team@group.calendar.google.com", summary = "Sales Team", description = "Shared by the sales people" };
            team.events.Add(NewEvent("ev2001", "Quarter planning", day.AddDays(1).AddHours(14), day.AddDays(1).AddHours(16), "Room 2", alice));
            team.events.Add(NewEvent("ev2002", "Customer visit", day.AddDays(5).AddHours(10), day.AddDays(5).AddHours(11), "Main Street 5", alice));

            StandInData.WriteJson(Path.Combine(StandInData.UserDir(alice), "calendar", "calendars.json"), new List<StoredCalendar> { primary, team });
        }

        private static Event NewEvent(string id, string summary, DateTime start, DateTime end, string location, string organizer)
        {
            return new Event
            {
                Id = id,
                Status = "confirmed",
                Summary = summary,
                Location = location,
                Start = new EventDateTime { DateTime = start },
                End = new EventDateTime { DateTime = end },
                Creator = new Event.CreatorData { Email = organizer },
                Organizer = new Event.OrganizerData { Email = organizer },
                Attendees = new List<EventAttendee> { new EventAttendee { Email = organizer } }
            };
        }
    }
}
