using System.Security.Cryptography;
using System.Text;

namespace MaintenanceWorker.Services;

/// <summary>SMTP lozinka u worker.cfg: obična, ili DPAPI (LocalMachine) s prefiksom "dpapi:".</summary>
public static class SecretBox
{
    private const string Prefix = "dpapi:";

    public static bool IsEncrypted(string? s) => s != null && s.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Obična vrijednost ostaje ista; šifrirana se dešifrira, null ako ne uspije.</summary>
    public static string? Unprotect(string? s)
    {
        if (!IsEncrypted(s)) return s;
        try
        {
            var data = Convert.FromBase64String(s![Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
        }
        catch { return null; }
    }
}
