/*
 * Binds a license activation to one Windows computer and keeps a signed receipt of that binding on
 * disk. Check is the entry point. When a receipt file exists for the product and code, CheckStored
 * decrypts it, checks the stored clock value and re-verifies the signed receipt against the
 * current device identity. Otherwise, under a per-folder mutex, it derives a device id from the
 * Windows machine GUID and one physical MAC, posts it to the activation service, verifies the
 * returned receipt against the pinned RSA key, and then saves the chosen adapter and the receipt.
 * Both files are encrypted with DPAPI for the current user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// All members are static and keep no shared in-memory state. The only shared state is the files
/// under the caller's folder and the named mutex.
/// </summary>
public static class BraranixMachineLicenseBinding
{
    /// <summary>
    /// Activation service endpoint that Register posts to.
    /// </summary>
    public const string Authority = "https://license.braranix.technology/activation-api.php";

    /// <summary>
    /// Lowercase hex SHA-256 that Verify recomputes from PinnedModulus and PinnedExponent, so the
    /// three constants must change together.
    /// </summary>
    public const string PinnedKeyId = "20d16421836283afe037b678d4cf55461fd98a69254dc0a3ff530e5bfad349be";
    public const string PinnedModulus = "nPabhThwQCZ2WWKL6Me9rw2JBiYcRj7GD4pE/KyxB5UcG5XQkVOHd3jhu/sDcWJyZ/32S4lrUNNRSvqnHHugu/woAhXGCr8sNWQgSSc3op8Y77XQSZU1BqCEaqjUh2mL3DvtEFwFGk0mcDtS/KrpvLgCCRvUUyvnF/9dpR5EYlnMQaHO3jMABraPy+b3C/2a6HvMTwlrQ+uZxv7+m+t1EuCyIgMvwz+qNtERwJnSKT8AfFvoahX08UFa0mm+GXJU8iXcBZPvFEtF581q5WVxQ7l2VC+LJNyVZHd64ff8A/bJlZtPiQ8ujNZuZgTP+iM4a2Fq8ylMJtiLrVU76CKsplwf+1I7X3sleH0viXXqZILQGlq4ADEv+Gq8LDsRMlv+3Hf7W8bISGmaUbM2bA3fJ5CsD6oI50RsvmMDUcjqHs49luk7iMDE0y3ZkPrSbhSkrRO7J0954/2PRIGMZFHaqEitZoWiCYEPzOLzD/6amPOEHBq6//3tiCQ30eDWHYX/";
    public const string PinnedExponent = "AQAB";

    public sealed class Grant
    {
        public DateTime ActivatedAt;
        /// <summary>
        /// Null when the license has no expiry, which means days was 0 in Verify.
        /// </summary>
        public DateTime? ExpiresAt;
        /// <summary>
        /// Device hash that the receipt was checked against, as produced by DeviceId.
        /// </summary>
        public string DeviceId;
    }

    /// <summary>
    /// Marks failures where retrying later may succeed, such as a busy mutex, rate limits or
    /// network errors, as opposed to plain Exception for permanent rejections.
    /// </summary>
    internal sealed class RetryException : Exception
    {
        internal RetryException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Plain-text form of a stored grant file before DPAPI encryption. v must be 1, envelope holds
    /// the signed JSON receipt, and last is the highest Unix second at which the grant was checked.
    /// </summary>
    private sealed class Cache
    {
        public int v;
        public string envelope;
        public long last;
    }

    /// <summary>
    /// Plain-text form of the saved adapter choice. v must be 1 and mac holds a normalized 12-digit
    /// uppercase MAC.
    /// </summary>
    private sealed class SelectedMac
    {
        public int v;
        public string mac;
    }

    /// <summary>
    /// Epoch has Utc kind, so the DateTimes built from it in Verify are UTC.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Writes no BOM and throws on invalid bytes, so a corrupted decrypted file or response fails
    /// instead of silently decoding.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Returns 64 lowercase hex characters. Key ids, device ids, license hashes and file names all
    /// compare against this exact format.
    /// </summary>
    private static string Hash(byte[] value)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    private static string TextHash(string value)
    {
        return Hash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// The 65536 length cap matches the byte cap in ReadResponse. A new serializer is created on
    /// each call.
    /// </summary>
    private static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
    }

    /// <summary>
    /// Floors to whole seconds, so 1.9 seconds after the epoch gives 1. The checked cast turns an
    /// out-of-range value into an OverflowException.
    /// </summary>
    private static long Unix(DateTime value)
    {
        return checked((long)Math.Floor((value.ToUniversalTime() - Epoch).TotalSeconds));
    }

    /// <summary>
    /// The DPAPI entropy differs by purpose: "adapter" for the MAC file and product:code for grant
    /// files. A blob cannot be decrypted with the wrong purpose or code.
    /// </summary>
    private static byte[] Entropy(string purpose)
    {
        return Encoding.UTF8.GetBytes("BRARANIX-machine-binding-v1:" + purpose);
    }

    /// <summary>
    /// Writes through a randomly named temp file in the target's own directory, so a reader never
    /// sees a half-written file. On replace, the previous file is kept as path.bak.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        string directory = Path.GetDirectoryName(path);
        string temp = Path.Combine(directory, Path.GetRandomFileName());
        bool created = false;
        try
        {
            // CreateNew fails if the random name already exists rather than overwriting it.
            // created marks that the temp file now belongs to this call and may be deleted.
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename, so the swap cannot
                // expose an empty file after a crash.
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                File.Replace(temp, path, path + ".bak");
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // After a successful Replace or Move the temp name no longer exists, so this only
            // removes the leftover when a step failed.
            if (created && File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Strips colons and dashes and uppercases, so "00-1a-2b-3c-4d-5e" becomes "001A2B3C4D5E".
    /// Null, malformed, all-zero and all-F values return null.
    /// </summary>
    private static string NormalizeMac(string value)
    {
        value = (value ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(value, "^[0-9A-F]{12}$") || value == "000000000000" || value == "FFFFFFFFFFFF")
        {
            return null;
        }
        // Rejects addresses whose first byte has its low bit set. For example, "01..." gives 0x01
        // & 0x01 = 1, so it returns null.
        if ((Convert.ToByte(value.Substring(0, 2), 16) & 0x01) != 0)
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Reads through the 64-bit registry view so that a 32-bit process gets the same value as a
    /// 64-bit one. The GUID is trimmed and lowercased, so its formatting cannot change the device
    /// id.
    /// </summary>
    private static string MachineGuid()
    {
        using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
        using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            string value = key == null ? null : key.GetValue("MachineGuid") as string;
            Guid parsed;
            if (value == null || !Guid.TryParse(value.Trim(), out parsed) || parsed == Guid.Empty)
            {
                throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
            }
            return value.Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Filters an adapter in three stages: its interface type, then known virtual or tunnel words
    /// in its description, then its driver registry entry. An adapter passes only if its PnP id
    /// starts with a bus prefix.
    /// </summary>
    private static bool PhysicalAdapter(System.Net.NetworkInformation.NetworkInterface adapter)
    {
        if (adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
            && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
            && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
            && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx
            && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT)
        {
            return false;
        }

        string desc = (adapter.Description ?? string.Empty).ToLowerInvariant();
        foreach (string marker in new[] { "virtual", "vmware", "hyper-v", "vethernet", "loopback", "tunnel", "tap-", "wireguard", "zerotier", "tailscale", "openvpn", "wan miniport", "ndiswan", "bluetooth" })
        {
            if (desc.Contains(marker))
            {
                return false;
            }
        }

        using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
        using (Microsoft.Win32.RegistryKey network = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}"))
        {
            if (network == null)
            {
                return false;
            }
            // Only four-digit subkeys such as "0007" are driver instances. Other subkeys are
            // skipped.
            foreach (string instance in network.GetSubKeyNames())
            {
                if (!Regex.IsMatch(instance, "^[0-9]{4}$"))
                {
                    continue;
                }
                using (Microsoft.Win32.RegistryKey driver = network.OpenSubKey(instance))
                {
                    if (driver == null)
                    {
                        continue;
                    }
                    string idValue = driver.GetValue("NetCfgInstanceId") as string ?? string.Empty;
                    // Some drivers have no PnPInstanceId, so MatchingDeviceId is used as the
                    // fallback source for the bus prefix.
                    string pnp = (driver.GetValue("PnPInstanceId") as string ?? string.Empty).ToUpperInvariant();
                    if (pnp.Length == 0)
                    {
                        pnp = (driver.GetValue("MatchingDeviceId") as string ?? string.Empty).ToUpperInvariant();
                    }
                    // The adapter is matched by instance GUID, ignoring braces and case. The first
                    // match decides the result, and no match falls through to false.
                    if (string.Equals(idValue.Trim(new[] { '{', '}' }), adapter.Id.Trim(new[] { '{', '}' }), StringComparison.OrdinalIgnoreCase))
                    {
                        return pnp.StartsWith(@"PCI\", StringComparison.Ordinal)
                            || pnp.StartsWith(@"USB\", StringComparison.Ordinal)
                            || pnp.StartsWith(@"PCMCIA\", StringComparison.Ordinal)
                            || pnp.StartsWith(@"SD\", StringComparison.Ordinal);
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The SortedSet removes duplicate MACs and orders them ordinally, so the list and its first
    /// element are stable across calls on unchanged hardware.
    /// </summary>
    private static List<string> Macs()
    {
        SortedSet<string> values = new SortedSet<string>(StringComparer.Ordinal);
        var adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        for (int i = 0; i < adapters.Length; i++)
        {
            // Security and access exceptions skip only the adapter that raised them. Any other
            // exception propagates out of Macs.
            try
            {
                if (!PhysicalAdapter(adapters[i]))
                {
                    continue;
                }
                string mac = NormalizeMac(adapters[i].GetPhysicalAddress().ToString());
                if (mac != null)
                {
                    values.Add(mac);
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return new List<string>(values);
    }

    /// <summary>
    /// Returns the MAC this folder is bound to. The saved adapter file wins when present, and its
    /// MAC must still be among the current physical adapters.
    /// </summary>
    private static string Selected(string folder)
    {
        List<string> macs = Macs();
        if (macs.Count == 0)
        {
            throw new Exception("No physical network adapter identity is available. Contact BRARANIX.");
        }
        string file = Path.Combine(folder, "machine-selected-adapter.bin");
        if (File.Exists(file))
        {
            SelectedMac parsed;
            try
            {
                var root = Object(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy("adapter"), DataProtectionScope.CurrentUser)), "v", "mac");
                parsed = new SelectedMac { v = checked((int)Integer(root, "v")), mac = StringField(root, "mac") };
            }
            catch
            {
                throw new Exception("Cannot read this computer's saved license identity. Contact BRARANIX.");
            }
            // The stored MAC must already be canonical. For example, a lowercase value differs
            // from its NormalizeMac result and is rejected.
            if (parsed == null || parsed.v != 1 || NormalizeMac(parsed.mac) != parsed.mac || !macs.Contains(parsed.mac))
            {
                throw new Exception("The network adapter used for this license is missing. Contact BRARANIX to move the license.");
            }
            return parsed.mac;
        }
        string grants = Path.Combine(folder, "machine-grants");
        // Grants without an adapter file mean the binding record was lost. Rather than silently
        // picking a new adapter, which would give a different device id, this throws.
        if (Directory.Exists(grants) && Directory.GetFiles(grants, "*.bin").Length > 0)
        {
            throw new Exception("This computer's saved license identity is missing. Contact BRARANIX.");
        }
        // First activation with no saved choice takes the ordinally smallest MAC. Check later
        // persists it.
        return macs[0];
    }

    private static string Identity(string folder)
    {
        return DeviceId(Selected(folder));
    }

    /// <summary>
    /// The device id is SHA-256 over a fixed prefix, the machine GUID and the MAC, separated by
    /// newlines. Changing either the Windows install or the adapter changes it.
    /// </summary>
    private static string DeviceId(string mac)
    {
        string guid = MachineGuid();
        if (string.IsNullOrWhiteSpace(guid))
        {
            throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
        }
        return TextHash("BRARANIX-machine-v1\n" + guid + "\n" + mac);
    }

    /// <summary>
    /// Decodes unpadded base64url of at most 32768 characters.
    /// </summary>
    private static byte[] Url64(string text)
    {
        if (text == null || text.Length == 0 || text.Length > 32768 || !Regex.IsMatch(text, "^[A-Za-z0-9_-]+$"))
        {
            throw new Exception("Invalid signed activation receipt.");
        }
        string standard = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored, so "YWI" becomes "YWI=" before decoding.
        while (standard.Length % 4 != 0)
        {
            standard += "=";
        }
        byte[] value = Convert.FromBase64String(standard);
        // Re-encoding must reproduce the input exactly, so non-canonical text is rejected. For
        // example, "YWJ" decodes to the same two bytes as "YWI" but re-encodes as "YWI".
        if (Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_') != text)
        {
            throw new Exception("Invalid signed activation receipt.");
        }
        return value;
    }

    /// <summary>
    /// Requires a JSON object with exactly the listed keys and no others. This holds for every
    /// envelope, payload and stored file.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> Object(string text, params string[] fields)
    {
        var value = Json().DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>;
        if (value == null || value.Count != fields.Length)
        {
            throw new Exception("Invalid signed activation receipt fields.");
        }
        for (int i = 0; i < fields.Length; i++)
        {
            if (!value.ContainsKey(fields[i]))
            {
                throw new Exception("Invalid signed activation receipt fields.");
            }
        }
        return value;
    }

    private static string StringField(System.Collections.Generic.Dictionary<string, object> value, string key)
    {
        string text = value[key] as string;
        if (text == null)
        {
            throw new Exception("Invalid signed activation receipt value.");
        }
        return text;
    }

    /// <summary>
    /// Accepts only numbers that JavaScriptSerializer produced as int or long. Any other type, such
    /// as a string or fractional number, throws.
    /// </summary>
    private static long Integer(System.Collections.Generic.Dictionary<string, object> value, string key)
    {
        object number = value[key];
        if (number is int)
        {
            return (int)number;
        }
        if (number is long)
        {
            return (long)number;
        }
        throw new Exception("Invalid signed activation receipt date.");
    }

    private static byte[] Join(params byte[][] parts)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            for (int i = 0; i < parts.Length; i++)
            {
                stream.Write(parts[i], 0, parts[i].Length);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Encodes one DER element with the given tag. Short form is used below 128 bytes, otherwise
    /// long form; for example, 300 bytes of content gives the length bytes 0x82 0x01 0x2C.
    /// </summary>
    private static byte[] Der(byte tag, byte[] content)
    {
        System.Collections.Generic.List<byte> length = new System.Collections.Generic.List<byte>();
        if (content.Length < 128)
        {
            length.Add((byte)content.Length);
        }
        else
        {
            int value = content.Length;
            System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();
            while (value > 0)
            {
                bytes.Insert(0, (byte)(value & 0xff));
                value >>= 8;
            }
            length.Add((byte)(0x80 | bytes.Count));
            length.AddRange(bytes);
        }
        return Join(new[] { new[] { tag }, length.ToArray(), content });
    }

    /// <summary>
    /// Strips leading zeros but keeps at least one byte. A zero byte is added when the high bit is
    /// set, so the integer stays positive; {0x00,0x00,0x80} becomes 02 02 00 80.
    /// </summary>
    private static byte[] DerInteger(byte[] value)
    {
        int start = 0;
        while (start < value.Length - 1 && value[start] == 0)
        {
            start++;
        }
        byte[] unsigned = new byte[value.Length - start];
        Buffer.BlockCopy(value, start, unsigned, 0, unsigned.Length);
        if ((unsigned[0] & 0x80) != 0)
        {
            unsigned = Join(new byte[] { 0 }, unsigned);
        }
        return Der(0x02, unsigned);
    }

    /// <summary>
    /// Hashes a DER public-key structure: a SEQUENCE of the fixed algorithm bytes and a BIT STRING
    /// (with a zero unused-bits byte) wrapping SEQUENCE(INTEGER modulus, INTEGER exponent).
    /// </summary>
    private static string KeyId(byte[] modulus, byte[] exponent)
    {
        byte[] algorithm = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
        byte[] rsa = Der(0x30, Join(DerInteger(modulus), DerInteger(exponent)));
        byte[] key = Der(0x30, Join(algorithm, Der(0x03, Join(new byte[] { 0 }, rsa))));
        return Hash(key);
    }

    /// <summary>
    /// Checks a receipt envelope in stages: pinned key id, base64url fields, key consistency, RSA
    /// signature, then the payload fields and dates. Payload JSON is read only after its signature
    /// passes.
    /// </summary>
    private static Grant Verify(string envelope, string code, string product, string device, int days, DateTime now)
    {
        string keyId = PinnedKeyId;
        string modulusText = PinnedModulus;
        string exponentText = PinnedExponent;
        if (!Regex.IsMatch(keyId, "^[a-f0-9]{64}$"))
        {
            throw new Exception("This build has no pinned activation authority key. Obtain a protected BRARANIX build.");
        }

        var root = Object(envelope, "payload", "signature", "keyId");
        if (StringField(root, "keyId") != keyId)
        {
            throw new Exception("The activation receipt uses an unknown BRARANIX signing key.");
        }
        byte[] payloadBytes = Url64(StringField(root, "payload"));
        byte[] signature = Url64(StringField(root, "signature"));
        byte[] modulus = Convert.FromBase64String(modulusText);
        byte[] exponent = Convert.FromBase64String(exponentText);
        // Requires at least a 2048-bit modulus. The recomputed key id must equal the pinned one,
        // tying the embedded key to PinnedKeyId.
        if (modulus.Length < 256 || KeyId(modulus, exponent) != keyId)
        {
            throw new Exception("This build has an invalid activation authority key.");
        }

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // The imported public key stays in memory and is not saved to a key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the raw
            // payload bytes with SHA-256.
            if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
            {
                throw new Exception("The BRARANIX activation receipt signature is invalid.");
            }
        }

        var payload = Object(StrictUtf8.GetString(payloadBytes), "v", "product", "licenseHash", "deviceId", "activationId", "issuedAt", "activatedAt", "expiresAt");
        // The license hash is taken after trimming and uppercasing the code, so " abc-123 " and
        // "ABC-123" match the same receipt.
        if (Integer(payload, "v") != 1 || StringField(payload, "product") != product || StringField(payload, "licenseHash") != TextHash(code.Trim().ToUpperInvariant()) || StringField(payload, "deviceId") != device || !Regex.IsMatch(StringField(payload, "activationId"), "^[a-f0-9]{32}$"))
        {
            throw new Exception("This activation receipt belongs to another license or computer.");
        }
        long issued = Integer(payload, "issuedAt");
        long activated = Integer(payload, "activatedAt");
        long nowSeconds = Unix(now);
        // expiresAt must be present as a key but may be JSON null.
        long? expires = payload["expiresAt"] == null ? (long?)null : Integer(payload, "expiresAt");
        // Allows 120 seconds of clock skew for issue and activation times. Expiry must be exactly
        // activated + days*86400; for example, days 30 and activated 1000000000 require expiresAt
        // 1002592000, and days 0 requires null.
        if (activated < 946684800 || activated > issued || issued > nowSeconds + 120 || activated > nowSeconds + 120 || days < 0 || days > 9999 || (days == 0 ? expires.HasValue : !expires.HasValue || expires.Value != activated + days * 86400L))
        {
            throw new Exception("The activation receipt validity is inconsistent with this license.");
        }
        // The expiry second itself already counts as expired.
        if (expires.HasValue && nowSeconds >= expires.Value)
        {
            throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
        }
        return new Grant { ActivatedAt = Epoch.AddSeconds(activated), ExpiresAt = expires.HasValue ? Epoch.AddSeconds(expires.Value) : (DateTime?)null, DeviceId = device };
    }

    /// <summary>
    /// Requires licenseBindingVersion to deserialize as the int 1. A missing or different version
    /// is treated as a service needing an update, even when the body carries an error code.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> ActivationResponse(string response)
    {
        System.Collections.Generic.Dictionary<string, object> result;
        try
        {
            result = Json().DeserializeObject(response) as System.Collections.Generic.Dictionary<string, object>;
        }
        catch (ArgumentException)
        {
            throw new Exception("The activation service returned an invalid response.");
        }

        object version;
        if (result == null || !result.TryGetValue("licenseBindingVersion", out version) || !Equals(version, 1))
        {
            throw new Exception("The BRARANIX activation service requires an update.");
        }
        return result;
    }

    /// <summary>
    /// Returns only when the response has no code key. Any code present throws: known string codes
    /// map to specific messages, and unknown or non-string codes become a retryable failure.
    /// </summary>
    private static void RejectActivationError(System.Collections.Generic.Dictionary<string, object> result)
    {
        object value;
        if (!result.TryGetValue("code", out value))
        {
            return;
        }

        string code = value as string;
        if (code != null)
        {
            switch (code)
            {
                case "license_device_mismatch":
                    throw new Exception("This activation code is already linked to another computer. Contact BRARANIX.");
                case "license_not_found":
                    throw new Exception("This code is not an issued license for this application.");
                case "license_unavailable":
                    throw new Exception("This license was removed or replaced. Contact BRARANIX.");
                case "license_expired":
                    throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
                case "license_change_pending":
                    throw new RetryException("BRARANIX is completing a license change. Try again later.");
                case "rate_limited":
                    throw new RetryException("Too many activation attempts. Please try again later.");
            }
        }
        throw RegistrationUnavailable();
    }

    private static Exception RegistrationUnavailable()
    {
        return new RetryException("Cannot register this license with BRARANIX. Check the Internet connection and Windows time, then try again.");
    }

    private static System.Collections.Generic.Dictionary<string, object> Register(string request)
    {
        // ORs TLS 1.2 into the process-wide protocol flags, keeping any protocols already enabled.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Authority);
        http.Method = "POST";
        http.ContentType = "application/json";
        http.Timeout = 15000;
        http.ReadWriteTimeout = 15000;
        // Redirects are not followed. A redirect status that comes back is not 200, so it reports
        // the service as unavailable.
        http.AllowAutoRedirect = false;
        http.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts the server certificate only when the platform reports no chain or name
            // errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        };
        byte[] bytes = StrictUtf8.GetBytes(request);
        http.ContentLength = bytes.Length;
        try
        {
            using (Stream stream = http.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
            {
                // A returned status other than 200 is a retryable failure. A 200 body still goes
                // through RejectActivationError, so a success response carrying a code key is also
                // rejected.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw RegistrationUnavailable();
                }
                System.Collections.Generic.Dictionary<string, object> result = ActivationResponse(ReadResponse(response));
                RejectActivationError(result);
                return result;
            }
        }
        catch (WebException error)
        {
            // Error statuses arrive as WebException. Their body is parsed so a known error code
            // can give its specific message; everything else ends as unavailable.
            using (HttpWebResponse response = error.Response as HttpWebResponse)
            {
                if (response == null)
                {
                    throw RegistrationUnavailable();
                }
                System.Collections.Generic.Dictionary<string, object> result;
                try
                {
                    result = ActivationResponse(ReadResponse(response));
                }
                catch
                {
                    throw RegistrationUnavailable();
                }
                RejectActivationError(result);
                throw RegistrationUnavailable();
            }
        }
        catch (IOException)
        {
            throw RegistrationUnavailable();
        }
    }

    /// <summary>
    /// Caps the body at 65536 bytes. Sixteen full 4096-byte reads reach the cap exactly, and one
    /// more byte throws.
    /// </summary>
    private static string ReadResponse(HttpWebResponse response)
    {
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream buffer = new MemoryStream())
        {
            byte[] bytes = new byte[4096];
            int count;
            while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                if (buffer.Length + count > 65536)
                {
                    throw new Exception("The activation service returned an invalid response.");
                }
                buffer.Write(bytes, 0, count);
            }
            return StrictUtf8.GetString(buffer.ToArray());
        }
    }

    /// <summary>
    /// Returns a verified grant for this product and code. It re-checks the stored receipt when one
    /// exists, and otherwise activates online only if activate is true.
    /// </summary>
    internal static Grant Check(string code, string product, string folder, int days, bool activate, DateTime now, DateTime? legacyActivatedAt, bool recordUsage = true)
    {
        string dir = Path.Combine(folder, "machine-grants");
        // The receipt file name hashes the product and the code exactly as passed, without
        // trimming or case changes.
        string file = Path.Combine(dir, TextHash(product + "\n" + code) + ".bin");
        if (File.Exists(file))
        {
            return CheckStored(file, code, product, folder, days, now, recordUsage);
        }
        if (!activate)
        {
            throw new Exception("Activate your BRARANIX license on this computer first.");
        }

        // The mutex name is derived from the uppercased folder, so callers using the same folder
        // in one session serialize activation.
        string mutexName = "Local\\BRARANIX-Machine-License-" + TextHash(folder.ToUpperInvariant());
        using (Mutex mutex = new Mutex(false, mutexName))
        {
            bool owned = false;
            try
            {
                try
                {
                    owned = mutex.WaitOne(20000);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this thread, so it is treated as
                    // owned.
                    owned = true;
                }
                if (!owned)
                {
                    throw new RetryException("License registration is busy. Try again.");
                }
                // Checks again under the lock, because another caller may have finished activating
                // while this one waited.
                if (File.Exists(file))
                {
                    return CheckStored(file, code, product, folder, days, now, recordUsage);
                }

                string selected = Selected(folder);
                string device = DeviceId(selected);
                System.Collections.Generic.Dictionary<string, object> request = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "action", "activate" },
                    { "product", product },
                    { "license", code },
                    { "deviceId", device },
                    { "macHash", Hash(Encoding.ASCII.GetBytes(selected)) }
                };
                if (legacyActivatedAt.HasValue)
                {
                    // Sent as Unix seconds when the caller supplies an earlier activation time.
                    request["legacyActivatedAt"] = Unix(legacyActivatedAt.Value);
                }
                var result = Register(Json().Serialize(request));
                if (!result.ContainsKey("payload") || !result.ContainsKey("signature") || !result.ContainsKey("keyId"))
                {
                    throw new Exception("The activation service did not return a signed receipt.");
                }
                // Only the three signed fields are kept, so the stored envelope passes the
                // exact-key check in Object and Verify.
                var envelope = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "payload", result["payload"] },
                    { "signature", result["signature"] },
                    { "keyId", result["keyId"] }
                };
                Cache cache = new Cache { v = 1, envelope = Json().Serialize(envelope), last = Unix(now) };
                // Verifies before writing anything, so a rejected receipt leaves no adapter or
                // grant file behind.
                Grant grant = Verify(cache.envelope, code, product, device, days, now);
                string macFile = Path.Combine(folder, "machine-selected-adapter.bin");
                if (!File.Exists(macFile))
                {
                    // Re-reads the adapters and the machine GUID after the network call. If the
                    // chosen MAC vanished or the id changed, the attempt is retried instead of
                    // saving a mismatched binding.
                    if (!Macs().Contains(selected) || DeviceId(selected) != device)
                    {
                        throw new RetryException("The physical adapter changed during registration. Try again.");
                    }
                    byte[] selectedBytes = StrictUtf8.GetBytes(Json().Serialize(new SelectedMac { v = 1, mac = selected }));
                    Atomic(macFile, ProtectedData.Protect(selectedBytes, Entropy("adapter"), DataProtectionScope.CurrentUser));
                }
                // The adapter file is written before the grant file. A grant without the adapter
                // file would make Selected throw on every later check.
                Directory.CreateDirectory(dir);
                SaveCache(file, product, code, cache);
                return grant;
            }
            finally
            {
                if (owned) mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Any decryption, encoding or field error becomes one readable message. The receipt is then
    /// re-verified against the device id recomputed from the saved adapter.
    /// </summary>
    private static Grant CheckStored(string file, string code, string product, string folder, int days, DateTime now, bool recordUsage)
    {
        Cache cache;
        try
        {
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(product + ":" + code), DataProtectionScope.CurrentUser);
            var root = Object(StrictUtf8.GetString(plain), "v", "envelope", "last");
            cache = new Cache { v = checked((int)Integer(root, "v")), envelope = StringField(root, "envelope"), last = Integer(root, "last") };
        }
        catch
        {
            throw new Exception("Cannot read this computer's signed activation receipt. Contact BRARANIX.");
        }
        long nowSeconds = Unix(now);
        // Rejects a clock more than 120 seconds earlier than the last recorded check. For example,
        // with last 2000, a now of 1879 fails and 1880 passes.
        if (cache.v != 1 || cache.last < 946684800 || nowSeconds < cache.last - 120)
        {
            throw new Exception("Activation history or Windows clock is invalid.");
        }
        Grant grant = Verify(cache.envelope, code, product, Identity(folder), days, now);
        // last only moves forward, and it is rewritten only when recordUsage is true and time has
        // advanced.
        if (recordUsage && nowSeconds > cache.last)
        {
            cache.last = nowSeconds;
            SaveCache(file, product, code, cache);
        }
        return grant;
    }

    /// <summary>
    /// Encrypts with the same product:code entropy that CheckStored uses to decrypt, then writes
    /// atomically.
    /// </summary>
    private static void SaveCache(string file, string product, string code, Cache cache)
    {
        byte[] bytes = StrictUtf8.GetBytes(Json().Serialize(cache));
        Atomic(file, ProtectedData.Protect(bytes, Entropy(product + ":" + code), DataProtectionScope.CurrentUser));
    }
}
