using System.Runtime.CompilerServices;
using System.Text.Json;
using MimeKit;

namespace ZendeVio.Tests.Web;

/// <summary>
/// Reads what the SMTP and SMS stand-ins (stubs/start.sh) kept: mails as stubs/.run/mail/*.eml, SMS as stubs/.run/sms/*.json
/// (ZV_SMTP_OUT / ZV_SMS_OUT when set).
/// </summary>
public static class StandIns
{
    private static string Folder(string variable, string name, [CallerFilePath] string here = "")
    {
        var dir = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrEmpty(dir) ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../../stubs/.run", name)) : dir;
    }

    private static async Task<T> Wait<T>(Func<T> find) where T : class
    {
        for (var i = 0; i < 50; i++)
        {
            var found = find();
            if (found != null) return found;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException("nothing reached the stand-in");
    }

    /// <summary> The body of the last SMS the gateway stand-in kept for the number. </summary>
    public static Task<string> LastSms(string mobile) => Wait(() => Directory.GetFiles(Folder("ZV_SMS_OUT", "sms"), "*.json")
        .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
        .Where(m => m.GetProperty("dstaddr").GetString() == mobile)
        .Select(m => m.GetProperty("smbody").GetString()).LastOrDefault());

    /// <summary> The last mail the SMTP stand-in kept for the address. </summary>
    public static Task<MimeMessage> LastMail(string address) => Wait(() => Directory.GetFiles(Folder("ZV_SMTP_OUT", "mail"), "*.eml")
        .OrderBy(f => File.GetLastWriteTimeUtc(f)).Select(f => MimeMessage.Load(f))
        .LastOrDefault(m => m.To.Mailboxes.Any(a => a.Address == address)));
}
