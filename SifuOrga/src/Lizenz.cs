/*
 * Encodes, verifies and creates licence numbers and activation codes signed with ECDSA over
 * SHA-256. A licence is a fixed 10-byte payload followed by its 64-byte signature, turned into
 * text by the Base32 here and split into groups of five after a prefix. Reading reverses this
 * through Normalisieren, Base32Decode, the signature check and PayloadLesen. An activation code is
 * only a signature over the normalized licence number and installation ID. Checking needs just the
 * embedded public key; creating needs a private PKCS#8 key from the caller.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SifuOrga
{
    /// <summary>
    /// Lizenzschlüssel mit ECDSA-Signatur (P-256, SHA-256).
    /// Format: SIFU-XXXXX-XXXXX-... (Base32 aus 10 Bytes Payload + 64 Bytes Signatur)
    /// Im Programm liegt nur der öffentliche Schlüssel.
    /// </summary>
    public static class LizenzFormat
    {
        public const string OeffentlicherSchluessel = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEi0bhNWnRl7iG1H38505P0osrBY+o/n+Ps3ak2K+w1/H+l6apti6maMtFelAkxw3fwDkEoilmxpuNgnkmopn1ow==";

        /// <summary>
        /// Written as payload byte 0 and required by PayloadLesen, so a payload with any other
        /// first byte is rejected even when its signature holds.
        /// </summary>
        public const int FormatVersion = 1;
        public const int TestTage = 14;
        public const int TestMaxMitglieder = 20;

        // Basis-Datum für kompakte Tage-Zahl im Payload
        public static readonly DateTime EpocheStart = new DateTime(2020, 1, 1);

        /// <summary>
        /// PayloadLesen casts byte 1 without a range check, so values above 3 give unnamed members,
        /// which PaketName reports as Unbekannt.
        /// </summary>
        public enum Paket : byte
        {
            Unbekannt = 0, Starter = 1, Standard = 2, Pro = 3
        }

        public static string PaketName(Paket p) => p switch
        {
            Paket.Starter => "Starter",
            Paket.Standard => "Standard",
            Paket.Pro => "Pro",
            _ => "Unbekannt"
        };

        public sealed class Lizenz
        {
            public Paket Paket { get; set; } = Paket.Starter;
            public int KundenNr { get; set; }
            public DateTime Kaufdatum { get; set; } = DateTime.Today;
            public DateTime SupportBis { get; set; } = DateTime.Today.AddYears(1);
            public int MaxInstallationen { get; set; } = 3;
            public byte Flags { get; set; }                 // bit0 = Dauerlizenz
            public bool IstDauerlizenz => (Flags & 0x01) != 0;
        }

        // ---------------- Base32 (Alphabet ohne I, O, 0, 1) ----------------
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Emits one character per five bits, high bits first, and pads a final partial group with
        /// zero bits. The 74 bytes of a licence are 592 bits, giving 118 full characters plus one
        /// padded one, 119 in all. buffer is never masked, but only its lowest bits are read, so
        /// bits pushed past the top of the int don't matter.
        /// </summary>
        public static string Base32Encode(byte[] daten)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in daten)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive, but any character outside the alphabet, hyphens included, returns
        /// null, so input must be normalized first. Leftover bits short of a full byte are dropped:
        /// 119 characters give 595 bits, that is 74 bytes plus three discarded padding bits.
        /// </summary>
        public static byte[] Base32Decode(string text)
        {
            var ergebnis = new System.Collections.Generic.List<byte>();
            int buffer = 0, bits = 0;
            foreach (char raw in text)
            {
                char c = char.ToUpperInvariant(raw);
                int wert = Alphabet.IndexOf(c);
                if (wert < 0) return null;
                buffer = (buffer << 5) | wert;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    ergebnis.Add((byte)((buffer >> bits) & 0xFF));
                }
            }
            return ergebnis.ToArray();
        }

        /// <summary>Eingabe normalisieren: Bindestriche/Leerzeichen weg, Großbuchstaben, Präfix entfernen.</summary>
        public static string Normalisieren(string eingabe, string praefix)
        {
            if (string.IsNullOrWhiteSpace(eingabe)) return "";
            string s = eingabe.Trim().ToUpperInvariant()
                .Replace(" ", "").Replace("-", "").Replace("\r", "").Replace("\n", "");
            string pra = praefix.ToUpperInvariant();
            if (s.StartsWith(pra)) s = s.Substring(pra.Length);
            return s;
        }

        public static string Gruppieren(string praefix, string body, int gruppe = 5)
        {
            // For example, prefix SIFU- with body ABCDEFGHJKLM gives SIFU-ABCDE-FGHJK-LM. The last
            // group may be shorter, and an empty body returns only the prefix.
            var sb = new StringBuilder(praefix);
            for (int i = 0; i < body.Length; i += gruppe)
            {
                if (i > 0) sb.Append('-');
                sb.Append(body, i, Math.Min(gruppe, body.Length - i));
            }
            return sb.ToString();
        }

        // ---------------- Payload (fest 10 Bytes) ----------------
        // [0] Version, [1] Paket, [2-3] KundenNr, [4-5] Kaufdatum Tage, [6-7] SupportBis Tage,
        // [8] MaxInst, [9] Flags

        public static byte[] PayloadSchreiben(Lizenz l)
        {
            // Dates are stored as big-endian day counts since EpocheStart, clamped to 0 to 65535.
            // A date 300 days after it becomes bytes 0x01 0x2C, and earlier dates are stored as
            // EpocheStart itself.
            ushort kauf = (ushort)Math.Clamp((l.Kaufdatum.Date - EpocheStart).Days, 0, 65535);
            ushort supp = (ushort)Math.Clamp((l.SupportBis.Date - EpocheStart).Days, 0, 65535);
            // KundenNr outside 0 to 65535 and MaxInstallationen outside 1 to 255 are clamped
            // rather than rejected, so the values read back can differ from the input.
            ushort nr = (ushort)Math.Clamp(l.KundenNr, 0, 65535);
            return new byte[]
            {
                (byte)FormatVersion,
                (byte)l.Paket,
                (byte)(nr >> 8), (byte)nr,
                (byte)(kauf >> 8), (byte)kauf,
                (byte)(supp >> 8), (byte)supp,
                (byte)Math.Clamp(l.MaxInstallationen, 1, 255),
                l.Flags
            };
        }

        public static Lizenz PayloadLesen(byte[] p)
        {
            // Needs at least 10 bytes and the current FormatVersion, otherwise returns null. The
            // fields are reassembled big-endian in the order PayloadSchreiben wrote them.
            if (p.Length < 10 || p[0] != FormatVersion) return null;
            return new Lizenz
            {
                Paket = (Paket)p[1],
                KundenNr = (p[2] << 8) | p[3],
                Kaufdatum = EpocheStart.AddDays((p[4] << 8) | p[5]),
                SupportBis = EpocheStart.AddDays((p[6] << 8) | p[7]),
                MaxInstallationen = p[8],
                Flags = p[9]
            };
        }

        // ---------------- Prüfung ----------------

        private static ECDsa OeffentlichLaden()
        {
            var ecdsa = ECDsa.Create();
            // Imports the Base64 SubjectPublicKeyInfo; callers own and dispose the returned
            // instance.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(OeffentlicherSchluessel), out _);
            return ecdsa;
        }

        /// <summary>Prüft die Lizenznummer. Rückgabe: Lizenz oder null. Prüft nur Signatur+Format – offline.</summary>
        public static Lizenz LizenzPruefen(string lizenznummer)
        {
            // Every failure, thrown or not, ends in null, so callers only ever see a Lizenz or
            // null.
            try
            {
                var bytes = Base32Decode(Normalisieren(lizenznummer, "SIFU"));
                // The first 10 bytes are the payload and the next 64 the signature, in the fixed
                // r||s form that SignData and VerifyData use by default, which is 64 bytes for a
                // P-256 key. The version byte is checked only after the signature, and it is
                // covered by that signature.
                if (bytes == null || bytes.Length < 10 + 64) return null;
                var payload = bytes[..10];
                var signatur = bytes[10..74];
                using var ecdsa = OeffentlichLaden();
                if (!ecdsa.VerifyData(payload, signatur, HashAlgorithmName.SHA256)) return null;
                return PayloadLesen(payload);
            }
            catch { return null; }
        }

        /// <summary>
        /// Both inputs are normalized, so grouped, raw or lower-case forms produce the same bytes.
        /// Licence sifu-abcde-fghjk with ID ab-12 gives AKT|ABCDEFGHJK|AB12, and a null ID becomes
        /// empty.
        /// </summary>
        private static byte[] AktivierungsDaten(string lizenznummer, string installationsId)
            => Encoding.UTF8.GetBytes("AKT|" + Normalisieren(lizenznummer, "SIFU") + "|" + Normalisieren(installationsId, ""));

        /// <summary>Prüft einen Aktivierungscode für eine Installation (gebunden an Lizenznr + Installations-ID).</summary>
        public static bool AktivierungPruefen(string lizenznummer, string aktivierungscode, string installationsId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(lizenznummer) || string.IsNullOrWhiteSpace(aktivierungscode)) return false;
                var bytes = Base32Decode(Normalisieren(aktivierungscode, "AKT"));
                // A 64-byte signature encodes to 103 characters, which decode back to 64 bytes;
                // only those first 64 are verified.
                if (bytes == null || bytes.Length < 64) return false;
                var signatur = bytes[..64];
                using var ecdsa = OeffentlichLaden();
                return ecdsa.VerifyData(AktivierungsDaten(lizenznummer, installationsId), signatur, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // ---------------- Erzeugung (privater Schlüssel als Base64-PKCS8) ----------------

        /// <summary>Erzeugt Lizenznummer. privaterSchluesselPkcs8Base64 = privater Schlüssel als Base64 (PKCS#8).</summary>
        public static string LizenzErzeugen(Lizenz l, string privaterSchluesselPkcs8Base64)
        {
            // There is no try block, so a malformed private key throws to the caller. The 74 bytes
            // become 119 characters, which is SIFU- plus 24 groups.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privaterSchluesselPkcs8Base64), out _);
            var payload = PayloadSchreiben(l);
            var signatur = ecdsa.SignData(payload, HashAlgorithmName.SHA256);
            var daten = new byte[payload.Length + signatur.Length];
            Buffer.BlockCopy(payload, 0, daten, 0, payload.Length);
            Buffer.BlockCopy(signatur, 0, daten, payload.Length, signatur.Length);
            return Gruppieren("SIFU-", Base32Encode(daten));
        }

        public static string AktivierungErzeugen(string lizenznummer, string installationsId, string privaterSchluesselPkcs8Base64)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privaterSchluesselPkcs8Base64), out _);
            // Signs exactly the bytes AktivierungPruefen verifies. The resulting 103 characters
            // are grouped after AKT- into 21 groups.
            var signatur = ecdsa.SignData(AktivierungsDaten(lizenznummer, installationsId), HashAlgorithmName.SHA256);
            return Gruppieren("AKT-", Base32Encode(signatur));
        }
    }
}
