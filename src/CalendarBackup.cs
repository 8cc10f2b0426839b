/*
 * Saves each calendar of one user as an indented JSON file of its events in a dated folder. The
 * constructor builds a CalendarService that impersonates the user through the service-account key
 * and fixes the target folder. DoBackup lists the user's calendars and calls BackupOneCalendar for
 * each, checking the cancellation token between calendars. BackupOneCalendar pages through events
 * from 100 days back, drops empty cancelled entries and writes the calendar's file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Google.Apis.Calendar.v3;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Calendar.v3.Data;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Newtonsoft.Json;

namespace PelveTra
{
    public class CalendarBackup
    {
        private CalendarService m_calendarService;

        private UserProfile m_userProfile;

        //保存Backup的根目录
        private string m_calendarBackupFolder;

        public CalendarBackup(UserProfile up)
        {
            m_userProfile = up;
            // The folder name carries the date taken here, so a run that crosses midnight still
            // writes to the start day's folder.
            m_calendarBackupFolder = CalendarBackupUtility.GetCurrentCalendarBackupFolder(up);

            var certificate = new X509Certificate2(GlobalVars.P12FilePath, "notasecret", X509KeyStorageFlags.Exportable);

            var credential = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(GlobalVars.ServiceAccountEmail, Properties.Settings.Default.TokenServer)
            {
                Scopes = new[] { CalendarService.Scope.Calendar },
                User = m_userProfile.Account
            }.FromCertificate(certificate));

            m_calendarService = new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "PelveTra",
            });
        }

        public void DoBackup(CancellationToken ct)
        {
            if (!System.IO.Directory.Exists(m_calendarBackupFolder))
            {
                System.IO.Directory.CreateDirectory(m_calendarBackupFolder);
            }

            CalendarListResource.ListRequest request = m_calendarService.CalendarList.List();
            // One list request for up to 200 calendar entries; no page token is followed.
            request.MaxResults = 200;          

            CalendarList calendarList = request.Execute();

            foreach (CalendarListEntry calListEntry in calendarList.Items)
            {
                if (ct.IsCancellationRequested)
                    return;

                // Entries without an Id are skipped because the events listing needs the calendar
                // id.
                if (calListEntry.Id != null)
                {
                    this.BackupOneCalendar(calListEntry, ct);
                }
            }    
        }
        
        private void BackupOneCalendar(CalendarListEntry calEntry, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;
           
            string nextPageToken = null;
            List<Google.Apis.Calendar.v3.Data.Event> allEvents = new List<Google.Apis.Calendar.v3.Data.Event>();;
            do
            {
                EventsResource.ListRequest request = m_calendarService.Events.List(calEntry.Id);
                // A null token asks for the first page; the loop ends when a response carries no
                // NextPageToken.
                request.PageToken = nextPageToken;
                request.MaxResults = 500;
                request.ShowDeleted = false; 
                // Limits the listing to events from local midnight 100 days before today onward.
                request.TimeMin = DateTime.Today.AddDays(-100);
                
                try
                {
                    Google.Apis.Calendar.v3.Data.Events es = request.Execute();             
                    allEvents.AddRange(es.Items);
                    nextPageToken = es.NextPageToken;
                }
                catch (Exception ex)
                {
                    // Errors with these messages get one retry of the same page after a random 0.9
                    // to 2 second wait; any other error is logged and the calendar is left without
                    // a file.
                    if (ex.Message.Contains("Internal Error") || ex.Message.Contains("Backend Error"))
                    {
                        System.Threading.Thread.Sleep(new Random().Next(900, 2000));
                        Google.Apis.Calendar.v3.Data.Events es = request.Execute();
                        allEvents.AddRange(es.Items);
                        nextPageToken = es.NextPageToken;
                    }
                    else
                    {
                        ExtensionMethods.LogError(GlobalVars.ErrorLogger, m_userProfile.Account, "No events are found. Message: " + ex.Message);
                        return;
                    }
                }

            } while (nextPageToken != null);

            //remove cancelled event resources that carry no creator, attendees or summary
            //https://code.google.com/a/google.com/p/enterprise-api/issues/detail?id=585
            allEvents.RemoveAll(e => e.Status == "cancelled" && e.Creator == null && e.Attendees == null && e.Summary == null);

            // The file name comes from the calendar title, not its id.
            string fileName = CalendarBackupUtility.GetNormalizedCalendarName(calEntry.Summary);

            // WriteAllText replaces any file of the same name in today's folder.
            File.WriteAllText(Path.Combine(this.m_calendarBackupFolder, fileName + ".json"), JsonConvert.SerializeObject(allEvents, Formatting.Indented));
        }
    }
}
