using System.Text.RegularExpressions;

namespace NG.Launcher;

/// <summary>Перевірка форм реєстрації й нового пароля до запиту: код помилки err_* (як у порталу) або null.
/// login/email — null, коли їх у формі немає.</summary>
public static class Credentials
{
    public static string? Check(string? login, string? email, string password, string password2) =>
        login is not null && !Regex.IsMatch(login, "^[A-Za-z0-9_]{3,16}$") ? "bad_username"   // login_hint
        : email is not null && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "bad_email"
        : password.Length < 6 ? "bad_password"
        : password != password2 ? "mismatch"
        : null;
}
