/*
 * Asks the journal for the accounts the credentials may use, validates every row and asset type
 * strictly, and turns the accounts into uniquely labelled, sorted choices. Any unexpected shape or
 * broken limit fails the whole lookup rather than returning a partial list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public sealed class SyncAccountChoice { public string AccountId; public string Name; public string Label; }
    public sealed class SyncAccountDirectory
    {
        public SyncAccountChoice[] Accounts;
        public string[] SupportedAssetTypes;

        public static SyncAccountDirectory Fetch(ISyncTransport transport)
        {
            var response = transport.Send("POST", "/api/v2/journal/accounts", null, System.Text.Encoding.UTF8.GetBytes("{}"));
            if (response.StatusCode != 200) throw new SyncConnectionException(response.StatusCode, response.Body);
            var document = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string, object>>(response.Body);
            if (document == null || !document.ContainsKey("accounts") || !document.ContainsKey("supported_asset_types")) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
            var rows = document["accounts"] as System.Collections.IEnumerable;
            var assets = document["supported_asset_types"] as System.Collections.IEnumerable;
            // A JSON string is also enumerable, so it is rejected explicitly.
            if (rows == null || document["accounts"] is string || assets == null || document["supported_asset_types"] is string) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
            var accounts = new List<SyncAccountChoice>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in rows)
            {
                var row = raw as Dictionary<string, object>;
                if (row == null || !row.ContainsKey("account_id") || !row.ContainsKey("name") || !(row["account_id"] is string) || !(row["name"] is string)) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
                var id = SyncIdentity.CanonicalUuid((string)row["account_id"]);
                var name = (string)row["name"];
                // Ids must be distinct and names 1 to 256 characters with no control characters.
                // At most 1000 rows are accepted, and because the check runs before adding, the
                // 1001st row throws.
                if (!seen.Add(id) || name.Length < 1 || name.Length > 256 || name.Any(char.IsControl) || accounts.Count >= 1000) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID");
                accounts.Add(new SyncAccountChoice { AccountId = id, Name = name });
            }
            var types = new HashSet<string>(StringComparer.Ordinal);
            // At most 16 distinct string asset types are allowed, and a repeated one throws.
            foreach (var raw in assets) { if (!(raw is string) || !types.Add((string)raw) || types.Count > 16) throw new InvalidOperationException("SYNC_ACCOUNT_DISCOVERY_INVALID"); }
            foreach (var group in accounts.GroupBy(a => a.Name, StringComparer.Ordinal))
            {
                // Names shared by several accounts get a suffix in account id order: two accounts
                // named Main become "Main (1)" and "Main (2)"; a unique name stays as it is.
                var index = 0; foreach (var account in group.OrderBy(a => a.AccountId, StringComparer.Ordinal)) account.Label = group.Count() == 1 ? account.Name : account.Name + " (" + (++index).ToString(CultureInfo.InvariantCulture) + ")";
            }
            // A suffixed label can still equal another account's real name, such as an account
            // actually called "Main (1)", which is rejected here.
            if (accounts.Select(a => a.Label).Distinct(StringComparer.Ordinal).Count() != accounts.Count) throw new InvalidOperationException("SYNC_ACCOUNT_NAMES_AMBIGUOUS");
            // Only stock and future are passed on, whatever else the journal lists.
            return new SyncAccountDirectory { Accounts = accounts.OrderBy(a => a.Label, StringComparer.Ordinal).ToArray(), SupportedAssetTypes = types.Where(a => a == "stock" || a == "future").ToArray() };
        }
    }
}
