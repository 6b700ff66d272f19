using System.Diagnostics;
using System.IO;
using System.Text;

namespace LigaTipper.UI.Helper;

/// <summary>
/// Opens an unsent e-mail in the user's mail program: a MIME message with the header X-Unsent: 1
/// is written to the temp folder and opened through the shell, which hands .eml files to the mail
/// program as a draft ready to send.
/// </summary>
public static class MailDraftHelper
{
    /// <summary>
    /// A blank recipient leaves the To field empty. The draft file stays in the temp folder, since
    /// the mail program reads it after this returns.
    /// </summary>
    public static void OpenDraft(string? recipient, string subject, string body, string attachmentPath)
    {
        var boundary = $"LigaTipper-{Guid.NewGuid():N}";
        var fileName = EncodeHeader(Path.GetFileName(attachmentPath));
        var message = new StringBuilder();
        message.Append("X-Unsent: 1\r\n");
        if (!string.IsNullOrWhiteSpace(recipient))
            message.Append($"To: {recipient.Trim()}\r\n");
        message.Append($"Subject: {EncodeHeader(subject)}\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append($"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n\r\n")
            .Append($"--{boundary}\r\n")
            .Append("Content-Type: text/plain; charset=utf-8\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n")
            .Append($"--{boundary}\r\n")
            .Append($"Content-Type: application/octet-stream; name=\"{fileName}\"\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n")
            .Append($"Content-Disposition: attachment; filename=\"{fileName}\"\r\n\r\n")
            .Append(Convert.ToBase64String(File.ReadAllBytes(attachmentPath), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n")
            .Append($"--{boundary}--\r\n");

        var draftPath = Path.Combine(Path.GetTempPath(), $"LigaTipper-{Guid.NewGuid():N}.eml");
        File.WriteAllText(draftPath, message.ToString(), new UTF8Encoding(false));
        Process.Start(new ProcessStartInfo(draftPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Plain ASCII text is kept as it is; anything else becomes one UTF-8 encoded word, e.g. "für"
    /// becomes "=?utf-8?B?ZsO8cg==?=".
    /// </summary>
    private static string EncodeHeader(string value)
    {
        return value.All(character => character is >= ' ' and <= '~')
            ? value
            : $"=?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(value))}?=";
    }
}
