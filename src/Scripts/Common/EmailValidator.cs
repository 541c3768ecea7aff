/*
 * Checks the shape of an email address with one case-insensitive regex, built once. The local part
 * is a quoted string or characters with no leading, trailing or doubled dots. The domain must end
 * in a dot and at least two letters.
 */
using System.Text.RegularExpressions;

public static class EmailValidator {
    static Regex ValidEmailRegex = CreateValidEmailRegex();

    private static Regex CreateValidEmailRegex() {
        string validEmailPattern = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|"
          + @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)"
          + @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";

        return new Regex(validEmailPattern, RegexOptions.IgnoreCase);
    }

    internal static bool EmailIsValid(string emailAddress) {
        // Regex.IsMatch throws ArgumentNullException on a null address.
        return ValidEmailRegex.IsMatch(emailAddress);
    }
}
