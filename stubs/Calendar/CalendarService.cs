// Stands in for Google.Apis.Calendar.v3: the Calendar service acting as the credential's user over the
// stand-in data folder (users/<email>/calendar/calendars.json: the user's calendars with their events).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using GoogleStandIn;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        private readonly BaseClientService.Initializer m_initializer;

        public CalendarService(BaseClientService.Initializer initializer)
        {
            m_initializer = initializer;
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Calendars = new CalendarsResource(this);
        }

        public CalendarListResource CalendarList { get; private set; }

        public EventsResource Events { get; private set; }

        public CalendarsResource Calendars { get; private set; }

        internal StoredCalendars Open()
        {
            return new StoredCalendars(StandInData.UserOfCredential(m_initializer.HttpClientInitializer));
        }
    }

    /// <summary>One calendar of the stand-in, with its events.</summary>
    internal class StoredCalendar
    {
        public string id;
        public string summary;
        public string description;
        public List<Event> events = new List<Event>();
    }

    /// <summary>A user's calendars; a user who has none yet has the primary calendar named after the account.</summary>
    internal class StoredCalendars
    {
        private static readonly object s_lock = new object();
        private readonly string m_path;

        public List<StoredCalendar> List;

        public StoredCalendars(string user)
        {
            m_path = Path.Combine(StandInData.UserDir(user), "calendar", "calendars.json");
            List = StandInData.ReadJson<List<StoredCalendar>>(m_path)
                ?? new List<StoredCalendar> { new StoredCalendar { id = user.ToLowerInvariant(), summary = user.ToLowerInvariant() } };
        }

        public static object Lock { get { return s_lock; } }

        /// <summary>
        /// The keyword "primary" is looked up here as a plain id, so it gives 404 unless a calendar
        /// has that id, whereas Google takes it as the user's primary calendar.
        /// </summary>
        public StoredCalendar Find(string calendarId)
        {
            var c = List.FirstOrDefault(x => String.Equals(x.id, calendarId, StringComparison.OrdinalIgnoreCase));
            if (c == null)
                throw Error(HttpStatusCode.NotFound, "Not Found");
            return c;
        }

        public void Save()
        {
            StandInData.WriteJson(m_path, List);
        }

        public static GoogleApiException Error(HttpStatusCode status, string message)
        {
            return new GoogleApiException("calendar", "Google.Apis.Requests.RequestError" + Environment.NewLine + message + " [" + (int)status + "]")
            {
                HttpStatusCode = status
            };
        }

        public static T Copy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }

    public class CalendarListResource
    {
        private readonly CalendarService m_service;

        public CalendarListResource(CalendarService service)
        {
            m_service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(m_service);
        }

        public class ListRequest
        {
            private readonly CalendarService m_service;

            public ListRequest(CalendarService service)
            {
                m_service = service;
            }

            /// <summary>
            /// This request has no page token, unlike Google's, so the count returned as the next
            /// page token cannot be passed back to reach later calendars.
            /// </summary>
            public int? MaxResults { get; set; }

            public CalendarList Execute()
            {
                lock (StoredCalendars.Lock)
                {
                    var calendars = m_service.Open().List;
                    int max = MaxResults ?? 100;
                    return new CalendarList
                    {
                        Items = calendars.Take(max).Select(c => new CalendarListEntry { Id = c.id, Summary = c.summary }).ToList(),
                        NextPageToken = calendars.Count > max ? max.ToString() : null
                    };
                }
            }
        }
    }

    public class CalendarsResource
    {
        private readonly CalendarService m_service;

        public CalendarsResource(CalendarService service)
        {
            m_service = service;
        }

        public InsertRequest Insert(Google.Apis.Calendar.v3.Data.Calendar body)
        {
            return new InsertRequest(m_service, body);
        }

        public class InsertRequest
        {
            private readonly CalendarService m_service;
            private readonly Google.Apis.Calendar.v3.Data.Calendar m_body;

            public InsertRequest(CalendarService service, Google.Apis.Calendar.v3.Data.Calendar body)
            {
                m_service = service;
                m_body = body;
            }

            public Google.Apis.Calendar.v3.Data.Calendar Execute()
            {
                lock (StoredCalendars.Lock)
                {
                    var calendars = m_service.Open();
                    var c = new StoredCalendar
                    {
                        id = Guid.NewGuid().ToString("N") + "@group.calendar.google.com",
                        summary = m_body.Summary,
                        description = m_body.Description
                    };
                    calendars.List.Add(c);
                    calendars.Save();
                    return new Google.Apis.Calendar.v3.Data.Calendar { Id = c.id, Summary = c.summary, Description = c.description };
                }
            }
        }
    }

    public class EventsResource
    {
        private readonly CalendarService m_service;

        public EventsResource(CalendarService service)
        {
            m_service = service;
        }

        public ListRequest List(string calendarId)
        {
            return new ListRequest(m_service, calendarId);
        }

        public InsertRequest Insert(Event body, string calendarId)
        {
            return new InsertRequest(m_service, body, calendarId);
        }

        public class ListRequest
        {
            private readonly CalendarService m_service;
            private readonly string m_calendarId;

            public ListRequest(CalendarService service, string calendarId)
            {
                m_service = service;
                m_calendarId = calendarId;
            }

            public string PageToken { get; set; }

            public int? MaxResults { get; set; }

            public bool? ShowDeleted { get; set; }

            /// <summary>Lower bound of an event's end; recurring events are always listed.</summary>
            public DateTime? TimeMin { get; set; }

            public Google.Apis.Calendar.v3.Data.Events Execute()
            {
                List<Event> events;
                lock (StoredCalendars.Lock)
                    events = m_service.Open().Find(m_calendarId).events;
                if (ShowDeleted != true)
                    events = events.Where(e => e.Status != "cancelled").ToList();
                if (TimeMin.HasValue)
                    events = events.Where(e => (e.Recurrence != null && e.Recurrence.Count > 0) || EndOf(e) >= TimeMin.Value).ToList();

                // A token that is not a number throws FormatException here rather than a
                // GoogleApiException, and MaxResults has no cap, where Google allows at most 2500
                // events a page.
                int start = String.IsNullOrEmpty(PageToken) ? 0 : Int32.Parse(PageToken);
                int size = MaxResults ?? 250;
                return new Google.Apis.Calendar.v3.Data.Events
                {
                    Items = events.Skip(start).Take(size).ToList(),
                    NextPageToken = start + size < events.Count ? (start + size).ToString() : null
                };
            }

            private static DateTime EndOf(Event e)
            {
                if (e.End == null)
                    return DateTime.MaxValue;
                if (e.End.DateTime.HasValue)
                    return e.End.DateTime.Value;
                return e.End.Date == null ? DateTime.MaxValue : DateTime.Parse(e.End.Date, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public class InsertRequest
        {
            private readonly CalendarService m_service;
            private readonly Event m_body;
            private readonly string m_calendarId;

            public InsertRequest(CalendarService service, Event body, string calendarId)
            {
                m_service = service;
                m_body = body;
                m_calendarId = calendarId;
            }

            public Event Execute()
            {
                lock (StoredCalendars.Lock)
                {
                    var calendars = m_service.Open();
                    var calendar = calendars.Find(m_calendarId);
                    if (!String.IsNullOrEmpty(m_body.Id) && calendar.events.Any(e => e.Id == m_body.Id))
                        throw StoredCalendars.Error(HttpStatusCode.Conflict, "The requested identifier already exists.");
                    // No field is checked: Google refuses an event without start or end with 400,
                    // while this stub stores it as given.
                    var stored = StoredCalendars.Copy(m_body);
                    if (String.IsNullOrEmpty(stored.Id))
                        stored.Id = Guid.NewGuid().ToString("N");
                    if (stored.Status == null)
                        stored.Status = "confirmed";
                    calendar.events.Add(stored);
                    calendars.Save();
                    return stored;
                }
            }
        }
    }
}
