/*
 * Checks that the login page answers 200 with its LoginInput field and a reference to the jQuery
 * script.
 */
using Xunit;

public class SiteTests
{
    [Fact]
    public async Task LoginPageIsServed()
    {
        var response = await new Site().Http.GetAsync("/Account/Login");
        Assert.Equal(200, (int)response.StatusCode);
        string html = await response.Content.ReadAsStringAsync();
        Assert.Contains("name=\"LoginInput\"", html);
        Assert.Contains("/Scripts/jquery-3.7.1.js", html);
    }
}
