/*
 * Covers a per-machine installation code, a signed license envelope, and the snapshot the rest of
 * the app queries. LumetraInstallationCode hashes hardware identifiers into a short grouped code
 * with a checksum. LumetraLicenseCodec serializes a LumetraLicensePayload to JSON, signs or
 * verifies it with RSA-PSS over SHA-256, and checks the payload fields. LumetraLicenseKeyStore
 * supplies the verifying certificate from an embedded resource chosen by the payload's key id. The
 * code format produced by Create has the exact shape the codec requires of a payload's
 * InstallationCode.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

using Lumetra_workspace.Diagnostics;
namespace Lumetra_workspace
{
    /// <summary>
    /// Name and Order fix the JSON member names and order of the signed bytes. EmitDefaultValue =
    /// false drops the last four members when they are null, so Trial and PartnerEvaluation
    /// payloads carry no expiry or renewal keys at all.
    /// </summary>
    [DataContract]
    internal sealed class LumetraLicensePayload
    {
        [DataMember(Name = "format", Order = 1)]
        public string Format { get; set; }
        [DataMember(Name = "keyId", Order = 2)]
        public string KeyId { get; set; }
        [DataMember(Name = "productId", Order = 3)]
        public string ProductId { get; set; }
        [DataMember(Name = "productGuid", Order = 4)]
        public string ProductGuid { get; set; }
        [DataMember(Name = "licenseId", Order = 5)]
        public string LicenseId { get; set; }
        [DataMember(Name = "licenseType", Order = 6)]
        public string LicenseType { get; set; }
        [DataMember(Name = "licenseeName", Order = 7)]
        public string LicenseeName { get; set; }
        [DataMember(Name = "supplierName", Order = 8)]
        public string SupplierName { get; set; }
        [DataMember(Name = "installationCode", Order = 9)]
        public string InstallationCode { get; set; }
        /// <summary>
        /// Always required and at least 1. When AllowedMajorVersions is present, that list must
        /// contain this value and it alone decides in IsMajorVersionAllowed.
        /// </summary>
        [DataMember(Name = "allowedMajorVersion", Order = 10)]
        public int AllowedMajorVersion { get; set; }
        [DataMember(Name = "issuedForVersion", Order = 11)]
        public string IssuedForVersion { get; set; }
        [DataMember(Name = "issuedAtUtc", Order = 12)]
        public string IssuedAtUtc { get; set; }
        /// <summary>
        /// ExpiresAtUtc, RenewalId and LicenseFamilyId are required for Commercial licenses and
        /// must be blank for the two other accepted types.
        /// </summary>
        [DataMember(Name = "expiresAtUtc", Order = 13, EmitDefaultValue = false)]
        public string ExpiresAtUtc { get; set; }
        [DataMember(Name = "renewalId", Order = 14, EmitDefaultValue = false)]
        public string RenewalId { get; set; }
        [DataMember(Name = "licenseFamilyId", Order = 15, EmitDefaultValue = false)]
        public string LicenseFamilyId { get; set; }
        [DataMember(Name = "allowedMajorVersions", Order = 16, EmitDefaultValue = false)]
        public List<int> AllowedMajorVersions { get; set; }
    }

    /// <summary>
    /// JSON shape of an activation record tied to a license id and installation code; timestamps
    /// are strings, and FirstActivatedAtUtc is left out of the output when null.
    /// </summary>
    [DataContract]
    internal sealed class LumetraActivationState
    {
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; }
        [DataMember(Name = "licenseId", Order = 2)]
        public string LicenseId { get; set; }
        [DataMember(Name = "installationCode", Order = 3)]
        public string InstallationCode { get; set; }
        [DataMember(Name = "firstActivatedAtUtc", Order = 4, EmitDefaultValue = false)]
        public string FirstActivatedAtUtc { get; set; }
        [DataMember(Name = "lastRunAtUtc", Order = 5)]
        public string LastRunAtUtc { get; set; }
    }

    /// <summary>
    /// Flattened license state for the rest of the app; the two computed flags below depend on
    /// Status alone.
    /// </summary>
    internal sealed class LumetraLicenseSnapshot
    {
        internal LumetraLicenseStatus Status { get; set; }
        internal LumetraLicenseType? Type { get; set; }
        internal string LicenseId { get; set; }
        internal string LicenseeName { get; set; }
        internal string SupplierName { get; set; }
        internal int AllowedMajorVersion { get; set; }
        internal string AllowedMajorVersionsText { get; set; }
        internal string IssuedForVersion { get; set; }
        internal DateTime? ExpiresAtUtc { get; set; }
        internal string InstallationCode { get; set; }
        internal string Message { get; set; }
        /// <summary>
        /// An Expired license can still open images, but HasFullFeatures is false for it; any
        /// status other than these three blocks opening.
        /// </summary>
        internal bool CanOpen
        {
            get
            {
                return this.Status == LumetraLicenseStatus.Valid
                    || this.Status == LumetraLicenseStatus.GracePeriod
                    || this.Status == LumetraLicenseStatus.Expired;
            }
        }
        internal bool HasFullFeatures
        {
            get
            {
                return this.Status == LumetraLicenseStatus.Valid || this.Status == LumetraLicenseStatus.GracePeriod;
            }
        }
    }

    internal static class LumetraInstallationCode
    {
        /// <summary>
        /// 32 symbols, one per 5-bit group; the letters I, L, O and U are not in the set.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        internal const string ProductGuid = "deef2161-c48b-4ff0-9663-349cfac1da25";

        /// <summary>
        /// Hashes tagged inputs with SHA-256. Each field is followed by a zero byte, and a flags
        /// byte records which sources were read (1 for SMBIOS, 2 for MachineGuid, 3 for both),
        /// keeping inputs from different source sets apart. Throws when neither source can be read.
        /// </summary>
        internal static string Create()
        {
            byte[] smbios = TryReadSmbiosUuid();
            byte[] machineGuid = TryReadMachineGuid();
            if (smbios == null && machineGuid == null)
            {
                throw new InvalidOperationException("이 PC의 설치 코드를 생성할 장치 식별정보를 읽을 수 없습니다. 관리자에게 문의해 주세요.");
            }
            using (SHA256 sha256 = SHA256.Create())
            using (MemoryStream ms = new MemoryStream())
            {
                WriteBytes(ms, Encoding.UTF8.GetBytes("LMT-FP-01"));
                WriteBytes(ms, GuidBytes(ProductGuid));
                ms.WriteByte((byte)((smbios != null ? 1 : 0) | (machineGuid != null ? 2 : 0)));
                if (smbios != null)
                {
                    WriteBytes(ms, smbios);
                }
                if (machineGuid != null)
                {
                    WriteBytes(ms, machineGuid);
                }
                byte[] hash = sha256.ComputeHash(ms.ToArray());
                // Only the first 10 hash bytes are kept: 80 bits encode to exactly 16 Base32
                // characters with no leftover bits.
                byte[] fingerprint = new byte[10];
                Buffer.BlockCopy(hash, 0, fingerprint, 0, fingerprint.Length);
                string value = Base32(fingerprint);
                // The 10-bit CRC is split into its top 8 bits and its low 2 bits moved to the top
                // of a second byte. Those 16 bits encode to 4 characters, and the first 2 hold
                // exactly the 10 CRC bits.
                string checksum = Base32(new[] { (byte)(Crc10(fingerprint) >> 2), (byte)((Crc10(fingerprint) & 3) << 6) }).Substring(0, 2);
                string full = value + checksum;
                // 16 + 2 = 18 characters grouped 4-4-4-4-2 after the prefix give 27 characters
                // with 5 hyphens, the shape IsInstallationCodeShape checks for.
                return "LMT1-" + full.Substring(0, 4) + "-" + full.Substring(4, 4) + "-" + full.Substring(8, 4) + "-" + full.Substring(12, 4) + "-" + full.Substring(16, 2);
            }
        }

        /// <summary>
        /// Reads through the 64-bit registry view so a 32-bit process sees the same value as a
        /// 64-bit one. A missing key, an unparsable value or any exception gives null.
        /// </summary>
        private static byte[] TryReadMachineGuid()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
                {
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? null : TryGuidBytes(value.ToString());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first WMI UUID that parses and is not all zeros or all 0xFF; any exception
        /// from WMI gives null.
        /// </summary>
        private static byte[] TryReadSmbiosUuid()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (System.Management.ManagementObjectCollection values = searcher.Get())
                {
                    foreach (System.Management.ManagementObject value in values)
                    {
                        object raw = value["UUID"];
                        byte[] bytes = raw == null ? null : TryGuidBytes(raw.ToString());
                        if (bytes != null && !IsPlaceholder(bytes))
                        {
                            return bytes;
                        }
                    }
                }
            }
            catch
            {
                // WMI absence is handled by selecting another source or failing generation.
            }
            return null;
        }

        /// <summary>
        /// Bytes come from the 32-digit hex text in printed order, not from Guid.ToByteArray. Since
        /// "N" formatting is lowercase, all-'0' and all-'f' values are caught and treated as
        /// absent.
        /// </summary>
        private static byte[] TryGuidBytes(string value)
        {
            Guid guid;
            if (!Guid.TryParse(value, out guid))
            {
                return null;
            }
            string hex = guid.ToString("N");
            bool allZero = true;
            bool allFf = true;
            for (int i = 0; i < hex.Length; i++)
            {
                if (hex[i] != '0') { allZero = false; }
                if (hex[i] != 'f') { allFf = false; }
            }
            if (allZero || allFf)
            {
                return null;
            }
            byte[] bytes = new byte[16];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Null counts as a placeholder, and so does an empty array, since both flags stay true.
        /// </summary>
        private static bool IsPlaceholder(byte[] bytes)
        {
            if (bytes == null)
            {
                return true;
            }
            bool allZero = true;
            bool allFf = true;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0) { allZero = false; }
                if (bytes[i] != 0xff) { allFf = false; }
            }
            return allZero || allFf;
        }

        /// <summary>
        /// Unlike TryGuidBytes this throws, so a malformed or all-zero product GUID stops code
        /// generation instead of silently changing the hash input.
        /// </summary>
        private static byte[] GuidBytes(string value)
        {
            byte[] bytes = TryGuidBytes(value);
            if (bytes == null)
            {
                throw new InvalidOperationException("Product GUID 설정이 올바르지 않습니다.");
            }
            return bytes;
        }

        /// <summary>
        /// The zero byte after each field marks its end, so adjacent fields cannot run together in
        /// the hashed stream.
        /// </summary>
        private static void WriteBytes(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }

        /// <summary>
        /// Emits one character per 5 bits, most significant first; leftover bits are left-aligned
        /// and zero-filled, with no '=' padding. Example: 2 bytes (16 bits) give 3 full characters
        /// plus 1 from the last bit shifted up by 4.
        /// </summary>
        private static string Base32(byte[] bytes)
        {
            StringBuilder output = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            foreach (byte value in bytes)
            {
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    output.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
            {
                output.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return output.ToString();
        }

        /// <summary>
        /// Bitwise CRC over a 10-bit register: each byte is XORed into bits 9 to 2 and shifted
        /// through one bit at a time, masked to 1023, so the result is always 0 to 1023.
        /// </summary>
        private static int Crc10(byte[] bytes)
        {
            int crc = 0;
            foreach (byte value in bytes)
            {
                crc ^= value << 2;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 512) != 0 ? (((crc << 1) ^ 563) & 1023) : ((crc << 1) & 1023);
                }
            }
            return crc;
        }
    }

    internal static class LumetraLicenseCodec
    {
        /// <summary>
        /// Must equal the payload's format field exactly; EnvelopePrefix is the same text plus the
        /// dot that starts the encoded data.
        /// </summary>
        internal const string Format = "LMT-LIC-01";
        internal const string ProductId = "VeldaFen";
        internal const string ProductionKeyId = "VeldaFen-LIC-01";
        internal const string DebugKeyId = "VeldaFen-LIC-DEBUG-01";
        private const string EnvelopePrefix = "LMT-LIC-01.";
        /// <summary>
        /// The 16 KiB cap applies both to the raw text and to the decoded payload bytes.
        /// </summary>
        private const int MaximumLength = 16 * 1024;

        /// <summary>
        /// Accepts only "VeldaFen-LIC-" followed by exactly two digits from 01 to 99. The debug key
        /// id has a different suffix and never matches.
        /// </summary>
        internal static bool IsProductionKeyId(string keyId)
        {
            if (string.IsNullOrWhiteSpace(keyId) || !keyId.StartsWith("VeldaFen-LIC-", StringComparison.Ordinal))
            {
                return false;
            }
            string suffix = keyId.Substring("VeldaFen-LIC-".Length);
            int number;
            return suffix.Length == 2 && int.TryParse(suffix, out number) && number >= 1 && number <= 99;
        }

        /// <summary>
        /// When the list is present it alone decides. For example, AllowedMajorVersion 2 with list
        /// [2, 3] allows major 3. A null payload allows nothing.
        /// </summary>
        internal static bool IsMajorVersionAllowed(LumetraLicensePayload payload, int major)
        {
            return payload != null &&
                (payload.AllowedMajorVersions != null
                    ? payload.AllowedMajorVersions.Contains(major)
                    : payload.AllowedMajorVersion == major);
        }

        /// <summary>
        /// Signs the exact serialized JSON bytes and returns the prefix, then payload and signature
        /// in base64url joined by a dot.
        /// </summary>
        internal static string Encode(LumetraLicensePayload payload, RSA privateKey)
        {
            byte[] data = Serialize(payload);
            byte[] signature = privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return EnvelopePrefix + ToBase64Url(data) + "." + ToBase64Url(signature);
        }

        /// <summary>
        /// Blank or oversized text, a wrong prefix, or anything but exactly two dot-separated parts
        /// fail before any decoding. payload is set only after the field checks and the signature
        /// both pass; otherwise error holds a message and payload stays null.
        /// </summary>
        internal static bool TryDecodeAndVerify(string text, out LumetraLicensePayload payload, out string error)
        {
            payload = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumLength)
            {
                error = "라이선스 문자열이 비어 있거나 허용 크기를 초과했습니다.";
                return false;
            }
            // Line breaks and spaces are stripped so a license pasted across lines still parses;
            // the length cap was checked on the text before this.
            string normalized = text.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty);
            if (!normalized.StartsWith(EnvelopePrefix, StringComparison.Ordinal))
            {
                error = "지원하지 않는 라이선스 형식입니다.";
                return false;
            }
            string[] parts = normalized.Substring(EnvelopePrefix.Length).Split('.');
            if (parts.Length != 2)
            {
                error = "라이선스 데이터 구성이 올바르지 않습니다.";
                return false;
            }
            try
            {
                byte[] data = FromBase64Url(parts[0]);
                byte[] signature = FromBase64Url(parts[1]);
                // An empty signature or one over 1024 bytes is refused before any certificate is
                // loaded.
                if (data.Length > MaximumLength || signature.Length == 0 || signature.Length > 1024)
                {
                    error = "라이선스 데이터 크기가 올바르지 않습니다.";
                    return false;
                }
                // Field checks run on the decoded, not yet verified payload, and its KeyId picks
                // the certificate. The signature is then checked over the original bytes, not a
                // re-serialization.
                LumetraLicensePayload decoded = Deserialize(data);
                if (!TryValidatePayload(decoded, out error))
                {
                    return false;
                }
                // A missing certificate or one without an RSA public key gives the same signature
                // error as a failed verification.
                using (X509Certificate2 certificate = LumetraLicenseKeyStore.LoadTrustedCertificate(decoded.KeyId))
                using (RSA publicKey = certificate == null ? null : certificate.GetRSAPublicKey())
                {
                    if (publicKey == null || !publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    {
                        error = "라이선스 전자서명이 올바르지 않습니다.";
                        return false;
                    }
                }
                payload = decoded;
                return true;
            }
            catch (Exception exception)
            {
                // Bad base64, malformed JSON and certificate errors all end here, with the
                // exception message appended.
                error = "라이선스 데이터 검증에 실패했습니다. " + exception.Message;
                return false;
            }
        }

        internal static byte[] Serialize(LumetraLicensePayload payload)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LumetraLicensePayload)).WriteObject(stream, payload);
                return stream.ToArray();
            }
        }

        private static LumetraLicensePayload Deserialize(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (LumetraLicensePayload)new DataContractJsonSerializer(typeof(LumetraLicensePayload)).ReadObject(stream);
            }
        }

        /// <summary>
        /// guid serves only as the output target of the parse checks. issuedAt is kept for the
        /// Commercial expiry comparison.
        /// </summary>
        private static bool TryValidatePayload(LumetraLicensePayload payload, out string error)
        {
            error = null;
            DateTime issuedAt;
            Guid guid;
            if (payload == null ||
                payload.Format != Format ||
                string.IsNullOrWhiteSpace(payload.KeyId) ||
                string.IsNullOrWhiteSpace(payload.ProductId) ||
                !Guid.TryParse(payload.ProductGuid, out guid) ||
                !Guid.TryParse(payload.LicenseId, out guid) ||
                string.IsNullOrWhiteSpace(payload.LicenseeName) ||
                string.IsNullOrWhiteSpace(payload.SupplierName) ||
                !IsInstallationCodeShape(payload.InstallationCode) ||
                payload.AllowedMajorVersion < 1 ||
                !IsValidAllowedMajorVersions(payload) ||
                string.IsNullOrWhiteSpace(payload.IssuedForVersion) ||
                !DateTime.TryParse(payload.IssuedAtUtc, null, DateTimeStyles.RoundtripKind, out issuedAt))
            {
                error = "라이선스 필수 항목 또는 형식이 올바르지 않습니다.";
                return false;
            }
            // The comparisons are ordinal and case-sensitive; a null or unknown type reaches the
            // final else and is rejected.
            if (payload.LicenseType == "Commercial")
            {
                DateTime expires;
                // Expiry must parse and be strictly after issue once both are in UTC. RenewalId
                // must parse as a GUID and equal LicenseId as text.
                if (!DateTime.TryParse(payload.ExpiresAtUtc, null, DateTimeStyles.RoundtripKind, out expires) ||
                    expires.ToUniversalTime() <= issuedAt.ToUniversalTime() ||
                    !Guid.TryParse(payload.RenewalId, out guid) ||
                    !Guid.TryParse(payload.LicenseFamilyId, out guid) ||
                    payload.RenewalId != payload.LicenseId)
                {
                    error = "정식 라이선스의 만료일 또는 갱신 식별 정보가 올바르지 않습니다.";
                    return false;
                }
            }
            else if (payload.LicenseType == "Trial" || payload.LicenseType == "PartnerEvaluation")
            {
                if (!string.IsNullOrWhiteSpace(payload.ExpiresAtUtc) || !string.IsNullOrWhiteSpace(payload.RenewalId) || !string.IsNullOrWhiteSpace(payload.LicenseFamilyId))
                {
                    error = "해당 라이선스 유형에 허용되지 않는 기간 또는 갱신 정보가 포함되어 있습니다.";
                    return false;
                }
            }
            else
            {
                error = "지원하지 않는 라이선스 유형입니다.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null list is allowed. Otherwise it must be non-empty, include AllowedMajorVersion,
        /// hold only 2 to 9 and have no duplicates. Example: [2, 2] fails the distinct count, [1]
        /// fails the range, and AllowedMajorVersion 4 with [2, 3] fails the contains check.
        /// </summary>
        private static bool IsValidAllowedMajorVersions(LumetraLicensePayload payload)
        {
            return payload.AllowedMajorVersions == null
                || (payload.AllowedMajorVersions.Count > 0
                    && payload.AllowedMajorVersions.Contains(payload.AllowedMajorVersion)
                    && payload.AllowedMajorVersions.TrueForAll(version => version >= 2 && version <= 9)
                    && payload.AllowedMajorVersions.Distinct().Count() == payload.AllowedMajorVersions.Count);
        }

        /// <summary>
        /// Checks shape only (27 characters, prefix, five hyphens); the checksum built in Create is
        /// not recomputed.
        /// </summary>
        private static bool IsInstallationCodeShape(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length == 27
                && value.StartsWith("LMT1-", StringComparison.Ordinal)
                && value.Count(character => character == '-') == 5;
        }

        /// <summary>
        /// Base64url: '+' and '/' become '-' and '_', and trailing '=' padding is dropped.
        /// </summary>
        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Restores padding to a multiple of 4; a 22-character segment gets two '='. A length of 1
        /// mod 4 stays invalid, and Convert throws, which the caller catches.
        /// </summary>
        private static byte[] FromBase64Url(string text)
        {
            string value = text.Replace('-', '+').Replace('_', '/');
            while (value.Length % 4 != 0)
            {
                value += "=";
            }
            return Convert.FromBase64String(value);
        }
    }

    internal static class LumetraLicenseKeyStore
    {
        /// <summary>
        /// Only ids accepted by IsProductionKeyId become a resource name (namespace prefix, key id,
        /// ".cer"). The debug id or a missing resource gives null, which fails verification. The
        /// caller disposes the certificate.
        /// </summary>
        internal static X509Certificate2 LoadTrustedCertificate(string keyId)
        {
            if (LumetraLicenseCodec.IsProductionKeyId(keyId))
            {
                string resource = "Lumetra_workspace.Licensing.TrustedKeys." + keyId + ".cer";
                using (Stream stream = typeof(LumetraLicenseKeyStore).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    using (MemoryStream mem = new MemoryStream())
                    {
                        stream.CopyTo(mem);
                        return new X509Certificate2(mem.ToArray());
                    }
                }
            }
            return null;
        }
    }
}
