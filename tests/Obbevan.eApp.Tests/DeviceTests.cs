using Obbevan.eApp.Device;

namespace Obbevan.eApp.Tests;

/// <summary>
/// The app as MainApplication joins it, on the phone stand-in driven in-process, against the server
/// stand-in; each test has a phone of its own with an empty data folder.
/// </summary>
public abstract class DeviceTests : IClassFixture<ServerFixture>, IDisposable
{
    protected DeviceTests(ServerFixture server)
    {
        Server = server;
        Environment.SetEnvironmentVariable("EAPP_SERVICE_URL", server.Url);

        // The network switch is the phone's, not the app's: each test's phone starts with it on.
        Android.StandIn.Os.NetworkOn = true;
    }

    protected ServerFixture Server { get; }

    protected string DataDir { get; } = Path.Combine(Path.GetTempPath(), "eapp-device-" + Guid.NewGuid().ToString("N"));

    protected Phone Phone { get; private set; }

    /// <summary>
    /// Starts the app, or starts it again over the same data folder.
    /// </summary>
    protected string Start()
    {
        Phone = Phone.Start(DataDir);
        return Phone.Screen();
    }

    /// <summary>
    /// Starts the app and signs in; the screen is then Home.
    /// </summary>
    protected string SignIn(string userName = "jdoe", string password = "Secret1")
    {
        Start();
        Phone.Do("type fieldUserName " + userName);
        Phone.Do("type fieldPassword " + password);
        var home = Phone.Do("tap buttonLogin");
        Assert.Contains("activity HomeActivity", home);
        return home;
    }

    public void Dispose()
    {
        Phone?.Do("quit");
        if (Directory.Exists(DataDir))
        {
            Directory.Delete(DataDir, true);
        }
    }
}
