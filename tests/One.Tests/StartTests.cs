/*
 * Starts the app without a server and checks that it shows the login page with both fields and
 * reports the missing user name.
 */
using Xunit;

namespace One.Tests
{
    /// <summary>The program's start on the host and the pages it can show.</summary>
    public class StartTests
    {
        [Fact]
        public void StartZeigtAnmeldungUndLeereAnmeldungDenFehler()
        {
            using (var test = AppTestHost.Start(withServer: false))
            {
                Assert.Contains("page MainPage", test.Screen);
                Assert.Contains("entry entryBenutzername", test.Screen);
                Assert.Contains("entry entryPasswort", test.Screen);

                // Both fields are empty at this point, so tapping login must show the user-name
                // error.
                test.Do("tap anmelden");
                Assert.Contains(AppTestHost.Text("error_benutzername"), test.Screen);
            }
        }
    }
}
