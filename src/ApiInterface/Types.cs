/*
 * These are the data carried as JSON between the app and the sync server: an email sent to request
 * a key, the Guid key that comes back, and a list of history entries that the sync call both sends
 * and returns. The email string and the entry list start non-null, so a freshly built object
 * serialises without nulls.
 */
namespace WalkingPadRemote.ApiInterface;

public class EmailPost
{
    public string Email { get; set; } = string.Empty;
}

public class ApiKeyResult
{
    public Guid Key { get; set; }
}

public class SyncPostContainer
{
    public List<HistoryEntry> HistoryEntries { get; set; } = new();
}

// One walking session, as history.json, the current-session backup and the sync server hold it
public class HistoryEntry
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedOnUtc { get; set; }
    public DateTimeOffset ForDate { get; set; }
    public double DistanceInKilometers { get; set; }
    public double DistanceInMiles { get; set; }
    public int StepCount { get; set; }
    public double RunTimeInSeconds { get; set; }
    public double AverageHeartRate { get; set; }
    public double HrGreyInSeconds { get; set; }
    public double HrBlueInSeconds { get; set; }
    public double HrGreenInSeconds { get; set; }
    public double HrOrangeInSeconds { get; set; }
    public double HrRedInSeconds { get; set; }
}
