/*
 * Drives the sign-in screen through Phone.Do and checks the screen text. The tests cover field
 * checks, a refused and an accepted sign-in, a database that cannot be opened, a restart with a
 * stored user, sign-out, and the forgot-password link.
 */
namespace Obbevan.eApp.Tests;

/// <summary>
/// J1-J4: signing in and out on the device.
/// </summary>
public class SignInTests : DeviceTests
{
    public SignInTests(ServerFixture server) : base(server)
    {
    }

    [Fact]
    public void SignInChecksTheFieldsAndTheServerThenOpensHome()
    {
        // The fragment's own view takes the place and the id of its element in the layout.
        Assert.Contains("FrameLayout loginFragment\n  LinearLayout loginLayout", Start());
        // With only the user name typed, the button stays disabled.
        Assert.Contains("Button buttonLogin \"Sign in\" (disabled)", Phone.Do("type fieldUserName jdoe"));
        Phone.Do("type fieldPassword wrong");

        var refused = Phone.Do("tap buttonLogin");
        Assert.Contains("message \"Invalid user name or password.\"", refused);
        // A refused sign-in clears the password field, which then shows its hint, and disables the
        // button again.
        Assert.Contains("EditText fieldPassword [Password]", refused);
        Assert.Contains("Button buttonLogin \"Sign in\" (disabled)", refused);

        Phone.Do("dialog OK");
        Phone.Do("type fieldPassword Secret1");
        // Done on the password field submits the form as the button does.
        var home = Phone.Do("done fieldPassword");
        Assert.Contains("activity HomeActivity", home);
        Assert.Contains("Button titleButton \"Assets\"", home);
        Assert.Contains("Button titleButton \"Inspections\"", home);
        // The user's database is created under files and named after user id 7.
        Assert.True(File.Exists(Path.Combine(DataDir, "files", "7.db")));
    }

    [Fact]
    public void ADatabaseThatCannotBeOpenedKeepsTheSignInForm()
    {
        Start();
        // A folder stands where the user's database file belongs.
        Directory.CreateDirectory(Path.Combine(DataDir, "files", "7.db"));
        Phone.Do("type fieldUserName jdoe");
        Phone.Do("type fieldPassword Secret1");

        var refused = Phone.Do("tap buttonLogin");
        Assert.Contains("activity LoginActivity", refused);
        Assert.Contains("Button buttonLogin \"Sign in\"", refused);
    }

    [Fact]
    public void ASignedInUserStartsOnHome()
    {
        SignIn();

        // Starting again with a signed-in user goes straight to home.
        var again = Start();

        Assert.Contains("activity HomeActivity", again);
        Assert.DoesNotContain("LoginActivity", again);
    }

    [Fact]
    public void SignOutReturnsToSignInWithTheUserName()
    {
        SignIn("m.smith", "P@ss-word!");

        var signedOut = Phone.Do("nav nav_exit");
        Assert.Contains("activity LoginActivity", signedOut);
        // Signing out keeps the last user name in the field.
        Assert.Contains("EditText fieldUserName \"m.smith\"", signedOut);

        // After sign-out, a restart opens the sign-in screen.
        Assert.Contains("activity LoginActivity", Start());
    }

    [Fact]
    public void ForgotPasswordOpensTheResetPage()
    {
        Start();

        Assert.Contains("opened http://login.example/lb/ResetPassword.aspx", Phone.Do("tap buttonForgot"));
    }
}
