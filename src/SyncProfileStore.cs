/*
 * Remembers a verified sign-in so a saved chart can resume sync after a restart. Each profile is
 * one file named by its canonical uuid, encrypted with Windows data protection for the current
 * user and written atomically, in a folder outside the spool root (SyncIdentity refuses a root
 * holding other files). Load answers null for a missing profile or one saved for another origin;
 * PauseIfCurrent clears AutoResume only while the stored profile still equals the caller's copy.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public sealed class SyncSavedProfile
    {
        public string Origin, Email, Secret, NativeAccount, DestinationId, DestinationLabel;
        public bool AutoResume;
    }

    public static class SyncProfileStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObriZa.ApiSync.SavedProfile.v1");
        public static string DefaultDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriZa", "Profiles", "NinjaTrader"); } }

        public static SyncSavedProfile Load(string id, string origin, string directory)
        {
            string path = ProfilePath(id, directory);
            if (!File.Exists(path)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            SyncSavedProfile profile = new JavaScriptSerializer().Deserialize<SyncSavedProfile>(Encoding.UTF8.GetString(plain));
            return profile == null || profile.Origin != origin ? null : profile;
        }

        public static void Save(string id, SyncSavedProfile profile, string directory)
        {
            string path = ProfilePath(id, directory);
            Directory.CreateDirectory(directory);
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(profile));
            SyncSpool.AtomicWrite(path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        }

        public static void Forget(string id, string directory)
        {
            string path = ProfilePath(id, directory);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// True when the stored profile matched the expected one field by field and is now saved
        /// with AutoResume off; false when it is gone or was changed meanwhile.
        /// </summary>
        public static bool PauseIfCurrent(string id, SyncSavedProfile expected, string directory)
        {
            SyncSavedProfile stored = Load(id, expected.Origin, directory);
            if (stored == null || stored.Email != expected.Email || stored.Secret != expected.Secret || stored.NativeAccount != expected.NativeAccount || stored.DestinationId != expected.DestinationId || stored.DestinationLabel != expected.DestinationLabel || stored.AutoResume != expected.AutoResume) return false;
            stored.AutoResume = false;
            Save(id, stored, directory);
            return true;
        }

        private static string ProfilePath(string id, string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) throw new InvalidOperationException("SYNC_PROFILE_DIRECTORY_INVALID");
            return Path.Combine(directory, SyncIdentity.CanonicalUuid(id) + ".profile");
        }
    }
}
