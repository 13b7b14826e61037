using System.Text;
using System.Text.RegularExpressions;

namespace Link.Core.Bundle;

/// <summary>
/// Takes personal data out of what leaves the machine in a bundle: the user name in profile paths
/// (also JSON-escaped), e-mail addresses, and this machine's and user's names.
/// </summary>
public static class PrivacyScrubber
{
    static readonly Regex s_profile = new(@"(?<=[A-Za-z]:(?:\\\\|\\|/)Users(?:\\\\|\\|/))[^\\/""\r\n]+|(?<=/home/)[^/""\r\n]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex s_email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    public static string Scrub(string text)
    {
        text = s_profile.Replace(text, "<user>");
        text = s_email.Replace(text, "<email>");
        foreach (var (name, mark) in new[] { (Environment.UserName, "<user>"), (Environment.MachineName, "<machine>") })
            if (name.Length >= 3)
                text = Regex.Replace(text, @"(?<![A-Za-z0-9])" + Regex.Escape(name) + @"(?![A-Za-z0-9])", mark, RegexOptions.IgnoreCase);
        return text;
    }

    public static byte[] ScrubUtf8(byte[] utf8) => new UTF8Encoding(false).GetBytes(Scrub(Encoding.UTF8.GetString(utf8)));
}
