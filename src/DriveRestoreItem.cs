namespace PelveTra
{
    // Drive restore item for backup file and folder.
    public class DriveRestoreItem
    {
        /// <summary>
        /// isFolder tells whether localPath names a directory or a single file.
        /// </summary>
        public bool isFolder;
        public string localPath;

        public DriveRestoreItem()
        { }
    }
}
