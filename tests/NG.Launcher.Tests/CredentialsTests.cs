using Xunit;

namespace NG.Launcher.Tests;

public class CredentialsTests
{
    [Theory]
    [InlineData("ab", "a@b.c", "secret", "secret", "bad_username")]
    [InlineData("Player_1", "a@b", "secret", "secret", "bad_email")]
    [InlineData("Player_1", "a@b.c", "12345", "12345", "bad_password")]
    [InlineData("Player_1", "a@b.c", "secret", "secreT", "mismatch")]
    [InlineData("Player_1", "a@b.c", "secret", "secret", null)]
    [InlineData(null, null, "secret", "secret", null)]        // новий пароль: лише пароль і повтор
    public void Sign_up_and_new_password_checks_give_the_portal_code(string? login, string? email, string pw, string pw2, string? code)
    {
        Assert.Equal(code, Credentials.Check(login, email, pw, pw2));
        if (code is not null) Assert.NotEqual("err_" + code, Loc.T("err_" + code));   // у коду є текст
    }
}
