/*
 * Pairs a calendar's display name with the path of its file.
 */
namespace PelveTra
{
    public class CalendarListItem
    {
        public string CalendarName { set; get; }
        public string CalendarFilepath { set; get; }
    }
}
