// Stands in for Google.Apis.Calendar.v3.Data: the calendar resources, with Google's JSON names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Calendar
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }
    }

    public class CalendarList
    {
        [JsonProperty("items")]
        public IList<CalendarListEntry> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")]
        public IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>The day of an all-day event, "yyyy-mm-dd".</summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public System.DateTime? DateTime { get; set; }
    }

    public class EventAttendee
    {
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    /// <summary>
    /// Only these fields exist here; the library's Event has many more, such as Description and
    /// Reminders.
    /// </summary>
    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }

        [JsonProperty("recurrence")]
        public IList<string> Recurrence { get; set; }

        [JsonProperty("creator")]
        public CreatorData Creator { get; set; }

        [JsonProperty("organizer")]
        public OrganizerData Organizer { get; set; }

        [JsonProperty("attendees")]
        public IList<EventAttendee> Attendees { get; set; }

        public class CreatorData
        {
            [JsonProperty("email")]
            public string Email { get; set; }
        }

        public class OrganizerData
        {
            [JsonProperty("email")]
            public string Email { get; set; }
        }
    }
}
