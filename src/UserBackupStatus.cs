namespace PelveTra
{
    /// <summary>Whether a user is backed up; stored as an int in users.sdb.</summary>
    public enum UserBackupStatus
    {
        Active,
        Inactive,
        Invalid
    }

    /// <summary>The account's state in the directory; stored as an int in users.sdb.</summary>
    public enum UserCloudStatus
    {
        Active,
        Suspended,
        Normal = Active
    }
}
