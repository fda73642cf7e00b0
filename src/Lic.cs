/*
 * Keeps the licence state in the current user's registry as signed JSON payloads and talks to a
 * web licence service over HTTPS to start a trial, activate an unlock code or release a seat. Each
 * service call builds a flat JSON body with Body, sends it with Post, reads the reply with the
 * small Field reader and stores a payload only after Verify checks its ECDSA P-256 signature
 * against the embedded public key. Reads go through Signed, which re-verifies the stored pair and
 * checks that it names this product and this machine's id, so IsRegistered, TrialDaysLeft and
 * Describe reflect what is stored on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

static class Lic {
    public const string Product = "drasalia";
    public const int Major = 1;
    public const string BuyUrl = "https://www.vendor.example/buy-drasalia";
    public const string ResellersUrl = "https://distributor.example/resellers.html";
    public const string DefaultService = "https://n8n.vendor.example/webhook";
    const string PublicKeyHex =
        "04e3272db65a787397ced4190fd009bac1753220fc37ca63450cabc0541b8b85"
      + "749edc9970ccd811a111e8fe2e30a2034e1c9882c45ab18b08ada7f01573409036";
    public const string RegKey = @"Software\pelvoDex USA\drasaLia";

    /// <summary>
    /// Builds the endpoint for an action from the base service address. A Service= line in
    /// drasalia.ini next to the executable overrides the default; if several appear, the last one
    /// wins. Trailing slashes are trimmed, so a base of "X/" with action "trial" gives
    /// "X/addon-trial".
    /// </summary>
    public static string Url(string action) {
        string cfg  = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drasalia.ini");
        string service = DefaultService;
        if (File.Exists(cfg)) {
            foreach (string line in File.ReadAllLines(cfg)) {
                if (line.StartsWith("Service=", StringComparison.OrdinalIgnoreCase))
                    service = line.Substring(8).Trim();
            }
        }
        return service.TrimEnd('/') + "/addon-" + action;
    }

    /// <summary>
    /// Derives a stable per-machine id from the Windows machine GUID, read from the 64-bit registry
    /// view so 32-bit and 64-bit processes agree. Registry failures are swallowed, so an id is
    /// returned regardless. The result is the first 32 lowercase hex characters, which is 16 bytes
    /// of the SHA-256 hash.
    /// </summary>
    public static string MachineId() {
        string guid = "";
        try {
            using (RegistryKey k = RegistryKey.OpenBaseKey(
                       RegistryHive.LocalMachine, RegistryView.Registry64)
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                guid = (string)k.GetValue("MachineGuid", "");
        } catch { }
        return Hex(Sha256("drasaLia|" + guid)).Substring(0, 32);
    }

    // ---- stored trial / activation -------------------------------------------

    public static string Get(string name) {
        // Returns "" when the key or value is missing, or when the value is not a string, so
        // callers never receive null.
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k == null ? "" : (string)k.GetValue(name, "");
        } catch { return ""; }
    }
    /// <summary>
    /// Creates the key if needed; unlike Get and Del, exceptions are not caught here and reach the
    /// caller.
    /// </summary>
    static void Set(string name, string value) {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            k.SetValue(name, value);
    }
    static void Del(string name) {
        try {
            // Opened writable; the false argument makes a missing value a no-op instead of an
            // exception.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey, true))
                if (k != null) k.DeleteValue(name, false);
        } catch { }
    }

    // The payload is the JSON the service signed. It must be bound to
    // this machine and to this product.
    static string Signed(string payloadName, string sigName, string kind) {
        string payload = Get(payloadName);
        string sig     = Get(sigName);
        // The signature is checked first, so the product and machine substring tests only run on
        // text the service signed.
        if (!Verify(payload, sig)) return null;
        if (!payload.Contains("\"product\":\"" + Product + "\"")) return null;
        if (!payload.Contains("\"machine\":\"" + MachineId() + "\"")) return null;
        string k = Field(payload, "kind");
        // With kind null the payload must carry kind "activation" or no kind at all; otherwise the
        // kind must match exactly. This keeps a signed trial payload from counting as an
        // activation.
        if (kind == null ? (k != "" && k != "activation") : (k != kind)) return null;
        return payload;
    }

    public static bool IsRegistered() {
        string payload = Signed("Activation", "Signature", null);
        if (payload == null) return false;
        int major;
        // Registered means signed, bound to this machine, and for major version 1 or later. A
        // payload with major 0 is refused, and one with no digit-only major is accepted.
        return !int.TryParse(Number(payload, "major"), out major) || major >= Major;
    }

    // Days left in the trial: -1 = no trial, 0 = expired.
    public static int TrialDaysLeft() {
        string payload = Signed("Trial", "TrialSignature", "trial");
        if (payload == null) return -1;
        DateTime ends;
        // An "ends" value that cannot be parsed counts as an expired trial (0), not as no trial
        // (-1).
        if (!DateTime.TryParse(Field(payload, "ends"), null,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out ends)) return 0;
        double left = (ends - DateTime.UtcNow).TotalDays;
        // Partial days round up: 2.3 days left gives 3, and 0.1 gives 1 until the end passes.
        return left <= 0 ? 0 : (int)Math.Ceiling(left);
    }

    // ---- HTTPS calls to the addon licence service ---------------------------

    static string Post(string action, string body, out string unreachable) {
        unreachable = null;
        try {
            // This sets the protocol for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient()) {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Encoding = Encoding.UTF8;
                return wc.UploadString(Url(action), body);
            }
        } catch (WebException ex) {
            // An HTTP error status still carries a body, which is returned so the caller can read
            // its status and message fields. Other exception types are not caught here.
            if (ex.Response != null)
                using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream()))
                    return sr.ReadToEnd();
            // Only a failure with no response at all, such as no connection, sets this message;
            // the empty reply then makes every field read as "".
            unreachable = "drasaLia could not reach the pelvoDex USA activation "
                        + "service. Check the internet connection and try again.";
            return "";
        }
    }

    /// <summary>
    /// Takes alternating keys and values, so the count must be even. Values are escaped by Json and
    /// keys are written as given, for example ("a","1","b","x\"y") gives {"a":"1","b":"x\"y"}.
    /// Every value is sent as a JSON string.
    /// </summary>
    static string Body(params string[] kv) {
        StringBuilder b = new StringBuilder("{");
        for (int i = 0; i < kv.Length; i += 2)
            b.Append(i == 0 ? "" : ",").Append('"').Append(kv[i]).Append("\":\"")
             .Append(Json(kv[i + 1])).Append('"');
        return b.Append('}').ToString();
    }

    // Returns null on success, otherwise an error message for the user.
    public static string RequestTrial() {
        string unreachable;
        string reply = Post("trial", Body("product", Product,
                                          "machine", MachineId(),
                                          "version", Program.Version), out unreachable);
        if (unreachable != null) return unreachable;

        // Any reply without status "ok" fails, using the service's message when it sends one.
        if (Field(reply, "status") != "ok")
            return Or(Field(reply, "message"), "The trial could not be started.");

        // Field returns only string values, so the signed trial JSON must arrive as a string
        // inside the reply.
        string trial = Field(reply, "trial");
        string sig   = Field(reply, "signature");
        // Stored only after verification; the machine and product binding are checked later, when
        // Signed reads it back.
        if (!Verify(trial, sig))
            return "The trial reply could not be verified. Please contact support@vendor.example.";
        Set("Trial", trial);
        Set("TrialSignature", sig);
        return null;
    }

    public static string Activate(string code) {
        // Whitespace anywhere in the code is removed and letters are upper-cased before the length
        // check, so "ab cd-12 345" is sent as "ABCD-12345".
        code = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (code.Length < 10)
            return "Please enter the unlock code from your drasaLia purchase email.";

        string unreachable;
        string reply = Post("activate", Body("product", Product,
                                             "code", code,
                                             "machine", MachineId(),
                                             "version", Program.Version), out unreachable);
        if (unreachable != null) return unreachable;

        if (Field(reply, "status") != "ok")
            return Or(Field(reply, "message"), "The unlock code was not accepted.");

        string activation = Field(reply, "activation");
        string sig        = Field(reply, "signature");
        // Unlike the trial reply, the machine binding is checked before anything is written.
        if (!Verify(activation, sig) || !activation.Contains("\"machine\":\"" + MachineId() + "\""))
            return "The activation reply could not be verified. Please contact support@vendor.example.";
        Set("Activation", activation);
        Set("Signature", sig);
        // The payload stays stored even when it is for an older major version; the user gets an
        // upgrade message and IsRegistered keeps returning false.
        if (!IsRegistered())
            return "This unlock code is for an older version of drasaLia. "
                 + "An upgrade is available at " + BuyUrl;
        return null;
    }

    // Releases this computer's seat so the code can unlock another machine.
    // Returns null on success; otherwise an error message for the user.
    public static string Release() {
        if (!IsRegistered())
            return "drasaLia is not registered on this computer.";
        string unreachable;
        // Sends back the stored activation and signature so the service can identify the seat
        // being freed.
        string reply = Post("release", Body("product", Product,
                                             "machine", MachineId(),
                                             "activation", Get("Activation"),
                                             "signature", Get("Signature")), out unreachable);
        if (unreachable != null) return unreachable;
        if (Field(reply, "status") != "ok")
            return Or(Field(reply, "message"), "The licence could not be released.");
        // Local values are removed only after the service confirms; trial values are left in
        // place.
        Del("Activation");
        Del("Signature");
        return null;
    }

    // ---- signatures ----------------------------------------------------------

    static bool Verify(string payload, string sigB64) {
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sigB64)) return false;
        try {
            // The embedded key is an uncompressed point; the blob is an 8-byte header followed by
            // the 64 coordinate bytes.
            byte[] pub = FromHex(PublicKeyHex);
            byte[] blob = new byte[72];                       // BCRYPT_ECCPUBLIC_BLOB P-256
            BitConverter.GetBytes(827540293).CopyTo(blob, 0); // magic BCRYPT_ECDSA_PUBLIC_P256
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Array.Copy(pub, 1, blob, 8, 64);                  // X + Y, skipping the 0x04
            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key)) {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;    // IEEE P1363, R||S
                // Malformed base64, a wrong-length signature or a key import error all throw and
                // end up as false.
                return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sigB64));
            }
        } catch { return false; }
    }

    // ---- tiny JSON reader ----------------------------------------------------

    public static string Field(string json, string name) {
        // Returns the first string value stored under the name anywhere in the text, or "" when
        // the name is missing or its value is not a string. For "ends": "x" it returns x after
        // skipping the whitespace after the colon.
        if (string.IsNullOrEmpty(json)) return "";
        string key = "\"" + name + "\"";
        int i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return "";
        i = json.IndexOf(':', i + key.Length);
        if (i < 0) return "";
        i++;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        if (i >= json.Length || json[i] != '"') return "";
        StringBuilder sb = new StringBuilder();
        for (i++; i < json.Length; i++) {
            char ch = json[i];
            if (ch == '\\' && i + 1 < json.Length) {
                char nx = json[++i];
                if (nx == 'u' && i + 4 < json.Length) {
                    sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16));
                    i += 4;
                } else {
                    sb.Append(nx == 'n' ? '\n' : nx == 't' ? '\t' : nx);
                }
            } else if (ch == '"') break;
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads the digits right after "name": with no whitespace allowed; for "major":2, it returns
    /// "2", and for a quoted or spaced value it returns "".
    /// </summary>
    static string Number(string json, string name) {
        int i = json.IndexOf("\"" + name + "\":", StringComparison.Ordinal);
        if (i < 0) return "";
        // Skips the two quotes and the colon around the name, which is name.Length + 3 characters.
        i += name.Length + 3;
        int j = i;
        while (j < json.Length && char.IsDigit(json[j])) j++;
        return json.Substring(i, j - i);
    }

    static string Or(string s, string fallback) { return string.IsNullOrEmpty(s) ? fallback : s; }

    static string Json(string s) {
        // Backslashes are doubled before quotes are escaped; in the other order the backslash
        // added for each quote would be doubled too.
        return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    // ---- tiny helpers -------------------------------------------------------

    static byte[] Sha256(string s) {
        using (SHA256 h = SHA256.Create())
            return h.ComputeHash(Encoding.UTF8.GetBytes(s));
    }
    /// <summary>
    /// Lowercase, two digits per byte.
    /// </summary>
    static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
    static byte[] FromHex(string h) {
        // An odd trailing character would be ignored because the length is halved with integer
        // division.
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        return b;
    }

    // Human summary used by the status command and the dialog.
    public static string Describe(out bool usable) {
        // Only an ended trial makes the product unusable; having no trial yet still counts as
        // usable, because the trial starts on first use.
        usable = true;
        if (IsRegistered()) return "drasaLia is registered on this computer. Thank you for choosing drasaLia.";
        int days = TrialDaysLeft();
        if (days > 0) return "drasaLia trial: " + days + (days == 1 ? " day" : " days")
                    + " left. Register an unlock code to keep using drasaLia after the trial.";
        if (days == 0) {
            usable = false;
            return "drasaLia's trial has ended. Buy a licence, then enter the unlock code below.";
        }
        return "The drasaLia trial starts the first time your AI app uses drasaLia on this computer (internet needed once).";
    }
}
