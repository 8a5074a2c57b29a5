/*
 * Gives each combination of journal origin, owner email, native trading account and journal
 * account one lasting client instance id, stored under a spool root. Resolve holds an exclusive
 * lock file throughout and creates a device id only in an empty root. It refuses a second native
 * account for the same journal destination. It then returns the recorded id, or derives a new one
 * from a hash of the device id and binding and writes it atomically.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public static class SyncIdentity
    {
        /// <summary>
        /// Returns the input only if it is a non-empty GUID already in lowercase hyphenated form;
        /// an uppercase or braced spelling of a valid GUID fails, since ToString("D") yields a
        /// different string.
        /// </summary>
        public static string CanonicalUuid(string value)
        {
            Guid guid;
            if (!Guid.TryParse(value, out guid) || guid == Guid.Empty || guid.ToString("D") != value)
            {
                throw new InvalidOperationException("SYNC_IDENTITY_INVALID");
            }
            return value;
        }

        public static string Resolve(string root, string origin, string email, string nativeAccount, string accountId)
        {
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new InvalidOperationException("SYNC_SPOOL_ROOT_INVALID");
            CanonicalUuid(accountId);
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(nativeAccount)) throw new InvalidOperationException("SYNC_MAPPING_INVALID");
            var serializer = new JavaScriptSerializer();
            // This exact JSON is both hashed and stored, so changing its property order or the
            // trimmed, lowercased owner would stop every existing mapping from matching.
            var binding = serializer.Serialize(new { origin = origin, owner = email.Trim().ToLowerInvariant(), native_account = nativeAccount, account_id = accountId });
            Directory.CreateDirectory(root);
            using (var mappingLock = OpenMappingLock(root))
            {
            var device = Path.Combine(root, "device.id");
            if (!File.Exists(device))
            {
                // A device id is created only when the root holds nothing but the lock file;
                // otherwise a fresh one would change every id derived from earlier data.
                if (Directory.GetDirectories(root).Length != 0 || Directory.GetFiles(root).Any(p => Path.GetFileName(p) != "identity.lock")) throw new InvalidOperationException("SYNC_DEVICE_EVIDENCE_MISSING");
                SyncSpool.AtomicWrite(device, Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("D")));
            }
            var clientInstance = CanonicalUuid(File.ReadAllText(device, Encoding.ASCII));
            var key = SyncSpool.Hash(Encoding.UTF8.GetBytes(clientInstance + "\n" + binding));
            var mappings = Path.Combine(root, "mappings");
            Directory.CreateDirectory(mappings);
            // One oversized or malformed mapping blocks every resolve; the same origin, owner and
            // journal account with a different native account raises a 409 conflict.
            foreach (var mapping in Directory.GetFiles(mappings, "*.json"))
            {
                if (new FileInfo(mapping).Length > 65536) throw new InvalidOperationException("SYNC_MAPPING_CHANGED");
                var record = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(mapping, Encoding.UTF8));
                if (record == null || !record.ContainsKey("binding") || !(record["binding"] is string)) throw new InvalidOperationException("SYNC_MAPPING_CHANGED");
                var stored = serializer.Deserialize<Dictionary<string, object>>((string)record["binding"]);
                if (stored == null || !stored.ContainsKey("origin") || !stored.ContainsKey("owner") || !stored.ContainsKey("account_id") || !stored.ContainsKey("native_account")) throw new InvalidOperationException("SYNC_MAPPING_CHANGED");
                if (object.Equals(stored["origin"], origin) && object.Equals(stored["owner"], email.Trim().ToLowerInvariant()) && object.Equals(stored["account_id"], accountId) && !object.Equals(stored["native_account"], nativeAccount)) throw new SyncConnectionException(409, "{\"error\":{\"code\":\"NINJATRADER_DESTINATION_CONFLICT\"}}");
            }
            var path = Path.Combine(mappings, key + ".json");
            if (File.Exists(path))
            {
                var existing = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                // An existing record must hold exactly these two keys and the identical binding,
                // or it is reported as changed instead of overwritten.
                if (existing == null || existing.Count != 2 || !existing.ContainsKey("binding") || !existing.ContainsKey("client_instance_id") || !(existing["binding"] is string) || (string)existing["binding"] != binding || !(existing["client_instance_id"] is string)) throw new InvalidOperationException("SYNC_MAPPING_CHANGED");
                return CanonicalUuid((string)existing["client_instance_id"]);
            }
            var bytes = new byte[16];
            for (var i = 0; i < 16; i++) bytes[i] = byte.Parse(key.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Guid's byte constructor stores the third group little-endian, so byte 7 leads that
            // group: the version digit becomes 5, and byte 8 gets the variant bits 10.
            bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
            var next = new Guid(bytes).ToString("D");
            // A directory named after the new id means data exists for an unrecorded mapping, so
            // resolving stops.
            if (Directory.Exists(Path.Combine(root, next))) throw new InvalidOperationException("SYNC_MAPPING_EVIDENCE_MISSING");
            SyncSpool.AtomicWrite(path, Encoding.UTF8.GetBytes(serializer.Serialize(new { binding = binding, client_instance_id = next })));
            return next;
            }
        }

        static FileStream OpenMappingLock(string root)
        {
            var path = Path.Combine(root, "identity.lock");
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // Only the two listed low-word error codes are retried, every 25 ms for about 2
                // seconds; other IO errors rethrow at once.
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException exception)
                {
                    var code = exception.HResult & 0xffff;
                    if ((code != 32 && code != 33) || stopwatch.ElapsedMilliseconds >= 2000) throw;
                    System.Threading.Thread.Sleep(25);
                }
            }
        }
    }
}
