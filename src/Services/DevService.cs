/*
 * Stores a developer flag and the API server address in device preferences; ApiClientService reads
 * the same RootDomain key, with the same default, when it next builds a client.
 */
namespace WalkingPadRemote.Services;

public class DevService
{
    public DevService()
    {
    }

    public void SetUserAsDeveloper()
    {
        IsDeveloper = true;
    }
    public void SetUserAsNormal()
    {
        IsDeveloper = false;
    }

    public void SetServerAsProd()
    {
        Preferences.Set("RootDomain", "https://treadmill.example");
    }
    public void SetServerAsLocalhost()
    {
        Preferences.Set("RootDomain", "https://localhost:44320");
    }

    public string GetServerDomain()
    {
        return Preferences.Get("RootDomain", "https://treadmill.example");
    }
        

    /// <summary>
    /// Defaults to false when never set.
    /// </summary>
    public bool IsDeveloper
    {
        get { return Preferences.Get("IsDeveloper", false); }
        set { Preferences.Set("IsDeveloper", value); }
    }
}
