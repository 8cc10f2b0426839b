using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using System;
using System.Security.Cryptography.X509Certificates;

namespace PelveTra
{
    /// <summary>
    /// The CalendarRestoreAPI uses the V3 API to restore calendar file. 
    /// </summary>
    public class CalendarRestoreAPI
    {
        private string m_userAccount;
        private CalendarService m_calendarService;

        /// <summary>
        /// Constructor with the user account email. We use this constructor to
        /// specify the user for the service acount to impersonate.
        /// </summary>
        /// <param name="userAccount"></param>
        public CalendarRestoreAPI(string userAccount)
        {
            m_userAccount = userAccount;

            var certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);
            // Impersonating the given user means the calendars listed and events inserted belong
            // to that account.
            var credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { CalendarService.Scope.Calendar },
                User = m_userAccount
            }.FromCertificate(certificate));

            m_calendarService = new Google.Apis.Calendar.v3.CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "PelveTra",
            });
        }

        /// <summary>
        ///  Restore the event to the restore calendar using service API
        /// </summary>
        /// <param name="eventEntry">The original event to restore</param>
        /// <param name="restoreCalendarID">The ID of the restore calendar</param>
        public bool RestoreEvent(Event eventEntry, string restoreCalendarID)
        {
            // A null ID from CreateRestoreCalendarIfNotExist ends up here, so every event then
            // reports failure without calling the API.
            if (String.IsNullOrEmpty(restoreCalendarID))
            {
                return false;
            }

            // Restore the event
            try
            {
                m_calendarService.Events.Insert(eventEntry, restoreCalendarID).Execute();
            }
            catch(Exception e)
            {
                // A conflict is recognised only by "409" in the message text; counting it as
                // restored lets a repeated restore succeed for events already present.
                if (e.Message != null && e.Message.Contains("409"))
                {
                    // it is a conflict that the event already exists, consider the event is restored
                    return true;
                }

                // Group calendar events are skipped and considered restored
                if (eventEntry.Organizer != null && eventEntry.Organizer.Email != null && eventEntry.Organizer.Email.EndsWith("group.v.calendar.google.com"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Create the restore calendar and return the ID of the newly created calendar if the calendar does not exist
        /// </summary>
        public string CreateRestoreCalendarIfNotExist()
        {
            CalendarListResource.ListRequest request = m_calendarService.CalendarList.List();

            // Only the first page of at most 200 entries is searched; no further pages are
            // requested.
            request.MaxResults = 200;
            foreach(CalendarListEntry c in request.Execute().Items)
            {
                // The match is on the exact calendar title, so a renamed restore calendar is not
                // found and a new one is created.
                if(c.Summary == "PelveTraRestore")
                {
                    return c.Id;
                }
            }

            // No restore calendar exists
            Google.Apis.Calendar.v3.Data.Calendar newCalendar = new Google.Apis.Calendar.v3.Data.Calendar();
            newCalendar.Summary = "PelveTraRestore";
            newCalendar.Description = "This calendar contains restored events using PelveTra.";

            try
            {
                return m_calendarService.Calendars.Insert(newCalendar).Execute().Id;
            }
            catch (Exception e)
            {
                // Any failure is logged and yields null, which RestoreEvent treats as having no
                // restore calendar.
                ExtensionMethods.LogError(GlobalVars.RestoreLogger, m_userAccount, "Failed to create the restore calendar: " + e.Message);
                return null;
            }
        }
    }
}
