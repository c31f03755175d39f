/*
 * Verifies a signed server-address message and rewrites a realmlist configuration file. Verify
 * parses a JSON envelope and checks its RSA SHA-256 signature over the decoded payload bytes. It
 * then deserializes the payload into a GameConnection and returns it only if the schema, kind,
 * ports, public IPv4 address and a short validity window all match. RealmConfig.Rewrite separately
 * takes config bytes and an address and returns bytes with one realmlist directive, keeping the
 * file's encoding and line endings.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ReleaseSettings
{
    /// <summary>
    /// Environment variables override the built-in origin and public key, and the literals apply
    /// only when a variable is unset.
    /// </summary>
    internal static readonly string Origin = Environment.GetEnvironmentVariable("NACKENSWORLD_ORIGIN") ?? "https://nackens-world.example";
    internal const int LauncherVersion = 4;
    internal const string DisplayVersion = "1.3";
    internal const string ServerAddress = "100.76.169.114";
    internal static readonly string PublicKey = Environment.GetEnvironmentVariable("NACKENSWORLD_PUBLIC_KEY") ?? "<RSAKeyValue><Modulus>1ysIZS00kr6cFUizg9pMSEf06r9jnYj3nwXJQBbkpEqT9bmZxS8SeyJ85jU55tnDPuUPf8SlDXLkLy7+Orts/tlTmLfjc8ti2QZ8gczcPaVzWHFc1kz/LNg6+3t84u1THlB7Fc5RgcBe9hlbx9Z/7J2jqMPQ/koNhASn0Avt4M1NJYyzgFs+NRlo71eJ7tNASuygoXMe5rij+N9C84dayzvjWHH9M9o4W79V4ye6PHhBO1kjDezr9Y9DVYGshkpKVamMQNDcwRwnbSwOx6uPHXOuwnvWP/kyPWZaQbTB4uAM7DM5/VFG09jZIMGcVxKDF9jWs0IYuHGlxc5DfAjR6ztNCYdgnTvakXqNcDQf/ERGACLzKsarBv1+tWng9eQV9k4I9LE4Y/UnI0DB/CSgito9LbPlJ4P9Y+h/x2kCd0v4QdZKc+P4in1e3+hEvrLaSBUdY5xHyyr+pi2A4BjmDdwmGObSacSwUXbPSjREmLnWMWlXu8+QJS5Jy+03ai1p</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}

public sealed class Envelope { public string payload; public string signature; }

public class GameConnection
{
    public int schema;
    public string kind;
    public string address;
    public int authPort;
    public int worldPort;
    public long issuedAt;
    public long expiresAt;
}

public static class ServerConnection
{
    public static bool PublicIPv4(string value)
    {
        if (!Regex.IsMatch(value ?? "", @"^(0|[1-9][0-9]{0,2})(\.(0|[1-9][0-9]{0,2})){3}$")) return false;
        // int.Parse cannot overflow because the pattern allows at most three digits per octet.
        int[] p = value.Split('.').Select(int.Parse).ToArray();
        // Rejects octets above 255, 0/8, 224 and above, 10/8, loopback, 100.64/10, link-local,
        // 172.16/12, 192.168/16, 192.0.0/24, 192.0.2/24, 198.18/15, 198.51.100/24 and
        // 203.0.113/24.
        if (!p.All(x => x <= 255) || p[0] == 0 || p[0] >= 224 || p[0] == 10 || p[0] == 127 ||
            (p[0] == 100 && p[1] >= 64 && p[1] <= 127) ||
            (p[0] == 169 && p[1] == 254) ||
            (p[0] == 172 && p[1] >= 16 && p[1] <= 31) ||
            (p[0] == 192 && (p[1] == 168 || (p[1] == 0 && (p[2] == 0 || p[2] == 2)))) ||
            (p[0] == 198 && (p[1] == 18 || p[1] == 19 || (p[1] == 51 && p[2] == 100))) ||
            (p[0] == 203 && p[1] == 0 && p[2] == 113)) return false;
        return true;
    }

    public static GameConnection Verify(string text, string publicKey, long now)
    {
        if (text == null || text.Length > 8192) throw new InvalidOperationException("Ungültige Serveradresse.");
        var serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
        var signed = serializer.Deserialize<Envelope>(text);
        if (signed == null || signed.payload == null || signed.signature == null) throw new InvalidOperationException("Serveradresse fehlt.");
        // The signature covers the raw payload bytes, so the payload JSON is parsed only after it
        // is authenticated; malformed base64 throws FormatException here.
        var bytes = Convert.FromBase64String(signed.payload);
        using (var key = new RSACryptoServiceProvider())
        {
            // PersistKeyInCsp is false, so the imported key is not kept in a key container.
            key.PersistKeyInCsp = false; key.FromXmlString(publicKey);
            if (!key.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signed.signature)))
                throw new InvalidOperationException("Die Serveradresse hat keine gültige Signatur.");
        }
        var c = serializer.Deserialize<GameConnection>(Encoding.UTF8.GetString(bytes));
        // With now = 1000, issuedAt must lie in 400..1060, and expiresAt must exceed both 1000 and
        // issuedAt by no more than 600 after issuedAt.
        if (c == null || c.schema != 1 || c.kind != "nackens-world-connection" || c.authPort != 3724 || c.worldPort != 8085 ||
            !PublicIPv4(c.address) || c.issuedAt > now + 60 || c.issuedAt < now - 600 || c.expiresAt <= now ||
            c.expiresAt <= c.issuedAt || c.expiresAt - c.issuedAt > 600)
            throw new InvalidOperationException("Die Serveradresse ist nicht aktuell. Bitte später erneut versuchen und die Windows-Uhrzeit prüfen.");
        return c;
    }
}

public static class RealmConfig
{
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    public static byte[] Rewrite(byte[] original, string address)
    {
        // Config.wtf is plain configuration text.
        // Some Windows editors save it as UTF-8 with BOM or UTF-16; we decode exactly that form and
        // write it back in the same form, preserving all unrelated bytes.
        Require(address == "127.0.0.1:3725" || Regex.IsMatch(address ?? "", @"^[a-zA-Z0-9.-]+$"), "Ungültige Serveradresse.");
        // The decoder throws on invalid bytes, which sends files that are not UTF-8 to the
        // fallback below.
        Encoding enc = new UTF8Encoding(false, true);
        int bom = 0;
        // EF BB BF marks UTF-8, FF FE UTF-16LE and FE FF UTF-16BE, and bom counts the bytes
        // skipped for decoding and copied back unchanged at the end.
        if (original.Length >= 3 && original[0] == 0xef && original[1] == 0xbb && original[2] == 0xbf) bom = 3;
        else if (original.Length >= 2 && original[0] == 0xff && original[1] == 0xfe) { enc = new UnicodeEncoding(false, false, true); bom = 2; }
        else if (original.Length >= 2 && original[0] == 0xfe && original[1] == 0xff) { enc = new UnicodeEncoding(true, false, true); bom = 2; }
        string text;
        try { text = enc.GetString(original, bom, original.Length - bom); } catch (DecoderFallbackException) {
            // Only files without a byte-order mark fall back to code page 1252, and a marked file
            // that fails to decode is refused.
            Require(bom == 0, "Die Verbindungsdatei hat eine beschädigte Zeichenkodierung.");
            enc = Encoding.GetEncoding(1252); text = enc.GetString(original);
        }
        // The first kind of line break found becomes the default, and a file with no line break
        // gets CRLF.
        string preferred = text.Contains("\r\n") ? "\r\n" : text.Contains("\n") ? "\n" : text.Contains("\r") ? "\r" : "\r\n";
        string target = "SET realmlist \"" + address + "\"";
        var lines = new StringBuilder();
        bool replaced = false;
        // Preserve all unrelated line bytes; only the first realmlist directive is replaced, keeping its line terminator.
        foreach (Match m in Regex.Matches(text, "[^\\r\\n]*(?:\\r\\n|\\r|\\n|$)"))
        {
            string line = m.Value;
            if (line.Length == 0)
            {
                continue; // Final empty match after a terminated/empty file.
            }
            // Requires a space, tab, line break or end after "realmlist", so longer keys that
            // merely start with it are kept.
            if (Regex.IsMatch(line, "^[ \\t]*SET[ \\t]+realmlist(?:[ \\t]|[\\r\\n]|$)", RegexOptions.IgnoreCase))
            {
                if (!replaced)
                {
                    string terminator = line.EndsWith("\r\n") ? "\r\n" : line.EndsWith("\n") ? "\n" : line.EndsWith("\r") ? "\r" : "";
                    lines.Append(target).Append(terminator);
                    replaced = true;
                }
                // Realmlist lines after the first one are dropped.
                continue;
            }
            lines.Append(line);
        }
        if (!replaced)
        {
            // An unterminated last line gets a break first, so "SET a 1" becomes "SET a 1\r\nSET
            // realmlist \"x\"\r\n".
            if (lines.Length > 0 && lines[lines.Length - 1] != '\n' && lines[lines.Length - 1] != '\r') lines.Append(preferred);
            lines.Append(target).Append(preferred);
        }
        // Re-encodes with the same encoding that decoded the text, after the original byte-order
        // mark.
        return original.Take(bom).Concat(enc.GetBytes(lines.ToString())).ToArray();
    }
}
