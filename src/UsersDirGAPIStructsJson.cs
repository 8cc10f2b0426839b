using System.Collections.Generic;

namespace PelveTra
{
    // In this class, all field names are named with the convention in users.get GAPI
    public class NameJson
    {
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string fullName { get; set; }
    }

    public class UserJson
    {
        public string id { get; set; }
        public string primaryEmail { get; set; }
        public NameJson name { get; set; }
        /// <summary>
        /// If the key is absent from the JSON, this keeps the bool default of false.
        /// </summary>
        public bool suspended { get; set; }
        public string orgUnitPath { get; set; } 
    }

    public class DirectoryPageJson
    {
        /// <summary>
        /// Stays null when the JSON has no users key.
        /// </summary>
        public IList<UserJson> users { get; set; }
        public string nextPageToken { get; set; }
    }
}
