namespace PelveTra
{
    /// <summary>
    /// Kind of a Drive item, stored as int in docs2.sdb. Folder is 0 and every file type is above
    /// 0: the queries use "doctype > 0" for "not a folder".
    /// </summary>
    public enum DocType
    {
        Invalid = -2,
        Unknown = -1,
        Folder = 0,
        Document = 1,
        Spreadsheet = 2,
        Presentation = 3,
        Drawing = 4,
        PDF = 5,
        File = 6,
        Script = 7,
        Form = 8,
        Map = 9,
        Site = 10
    }

    public enum DocStatus
    {
        Normal = 0
    }

    /// <summary>
    /// One row of the relation table: an item, one of its parents and its local name there.
    /// </summary>
    public class DocsRelationEntity
    {
        public string ResourceId { get; set; }
        public string ParentResourceId { get; set; }
        public string LocalName { get; set; }

        public DocsRelationEntity()
        {
        }
    }
}
