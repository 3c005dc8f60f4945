/*
 * Sends one message through MailKit using the SMTP settings passed in, with a plain-text body and
 * an HTML pre copy of the same text. Instead of throwing, it logs and returns false in these
 * cases: the host or recipient is missing, an encrypted password cannot be decrypted, or building,
 * connecting or sending fails.
 */
using System;
using MaintenanceWorker.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MaintenanceWorker.Services;

/// <summary>
/// Outbound mail preko globalnog SMTP-a iz konfiguracije.
/// Primatelj: action 'to', inače smtp 'to'.
/// </summary>
public sealed class MailService
{
    private readonly WorkerLog _log;

    public MailService(WorkerLog log) { _log = log; }

    public bool Send(SmtpConfig? cfg, string? toOverride, string subject, string body)
    {
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.Host))
        {
            _log.Add("MAIL: SMTP nije konfiguriran — preskačem");
            return false;
        }

        // Only a null override falls back to cfg.To. An empty override fails the check below
        // rather than falling back.
        var to = toOverride ?? cfg.To;
        if (string.IsNullOrWhiteSpace(to))
        {
            _log.Add("MAIL: nema primatelja (ni action 'to' ni smtp 'to')");
            return false;
        }

        try
        {
            // The sender is cfg.From, otherwise the login user, otherwise a fixed local address.
            var from = !string.IsNullOrWhiteSpace(cfg.From) ? cfg.From
                     : !string.IsNullOrWhiteSpace(cfg.User) ? cfg.User
                     : "worker@localhost";

            var msg = new MimeMessage();
            msg.From.Add(MailboxAddress.Parse(from));
            // "a@x; b@y" yields two recipients. An address that cannot be parsed throws into the
            // catch.
            foreach (var a in to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                msg.To.Add(MailboxAddress.Parse(a.Trim()));
            msg.Subject = subject;
            // normalizacija prijeloma redaka na CRLF
            var crlf = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // & is escaped first, so the entities produced for < and > are not escaped a second
            // time.
            var safe = crlf.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            msg.Body = new BodyBuilder
            {
                TextBody = crlf,
                HtmlBody = "<pre style=\"font-family:Consolas,monospace\">" + safe + "</pre>",
            }.ToMessageBody();

            using var client = new SmtpClient { Timeout = 15000, CheckCertificateRevocation = false };
            // Auto lets MailKit pick TLS from the port; None connects without encryption.
            var security = cfg.Ssl ? SecureSocketOptions.Auto : SecureSocketOptions.None;
            client.Connect(cfg.Host, cfg.Port, security);
            if (!string.IsNullOrEmpty(cfg.User))
            {
                var pass = SecretBox.Unprotect(cfg.Pass);   // šifrirano dešifriraj
                // A null result is fatal only when the stored value is encrypted. Otherwise
                // authentication goes ahead with an empty password.
                if (pass == null && SecretBox.IsEncrypted(cfg.Pass))
                {
                    _log.Add("MAIL: lozinku nije moguće dešifrirati (cfg s drugog stroja?)");
                    return false;
                }
                client.Authenticate(cfg.User, pass ?? "");
            }
            client.Send(msg);
            client.Disconnect(true);

            _log.Add($"MAIL: poslano -> {to} [{subject}]");
            return true;
        }
        catch (Exception ex)
        {
            _log.Add($"MAIL: greška -> {to}: {ex.Message}");
            return false;
        }
    }
}
