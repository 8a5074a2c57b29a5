/*
 * Reads instrument and account details by reflection, turns them into six string fields, and
 * checks such a set again before it is used. Capture pulls the type, both currencies, point value,
 * tick size and the connection options type, normalizing currencies to ISO codes and numbers to
 * invariant text. QueryString encodes those fields as URL parameters. ValidateAndCopy re-checks a
 * received set against an expected type and currency and returns a normalized copy. Every failure
 * throws InvalidOperationException with a code string instead of returning partial data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ObriZa.ApiSync.ExportContracts
{
    public static class NinjaTraderContractInfo
    {
        /// <summary>
        /// Tries a public property first and then a public field, by name, on the runtime type; a
        /// null source or a missing member yields null.
        /// </summary>
        private static object Read(object source, string name)
        {
            if (source == null) return null;
            PropertyInfo property = source.GetType().GetProperty(name);
            if (property != null) return property.GetValue(source, null);
            FieldInfo field = source.GetType().GetField(name);
            return field == null ? null : field.GetValue(source);
        }
        /// <summary>
        /// Maps platform currency names to ISO codes. Any other value passes only if it is already
        /// one of the listed ISO codes, so an ISO code passes through unchanged and anything else
        /// throws.
        /// </summary>
        public static string CurrencyCode(object value)
        {
            string code = Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (code)
            {
                case "UsDollar": return "USD";
                case "Euro": return "EUR";
                case "BritishPound": return "GBP";
                case "AustralianDollar": return "AUD";
                case "CanadianDollar": return "CAD";
                case "SwissFranc": return "CHF";
                case "JapaneseYen": return "JPY";
                case "HongKongDollar": return "HKD";
                case "SingaporeDollar": return "SGD";
                case "NewZealandDollar": return "NZD";
                case "SwedishKrona": return "SEK";
                case "NorwegianKrone": case "NorwayKrone": return "NOK";
                case "DanishKrone": case "DenmarkKrone": return "DKK";
                case "SouthAfricanRand": return "ZAR";
                case "IndianRupee": return "INR";
                case "ChineseYuan": case "ChinaYuan": return "CNY";
                case "MexicanPeso": return "MXN";
                case "CzechRepublicKoruna": return "CZK";
                case "HungaryForint": return "HUF";
                case "PolandZloty": return "PLN";
                case "TurkeyLira": return "TRY";
                default:
                    string[] codes = "USD EUR GBP AUD CAD CHF JPY HKD SGD NZD SEK NOK DKK ZAR INR CNH CNY MXN PLN CZK HUF TRY".Split(' ');
                    if (Array.IndexOf(codes, code) >= 0) return code;
                    throw new InvalidOperationException("SYNC_CURRENCY_UNSUPPORTED");
            }
        }
        /// <summary>
        /// Accepts values above zero, below one trillion and with at most eight decimals, and
        /// returns them without trailing zeros. For example, 12.50 becomes "12.5", while
        /// 0.123456789 throws because rounding it to eight places changes it.
        /// </summary>
        private static string Positive(object value)
        {
            decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            if (number <= 0 || number >= 1000000000000M || decimal.Round(number, 8) != number)
                throw new InvalidOperationException("SYNC_CONTRACT_VALUE_INVALID");
            return number.ToString("0.########", CultureInfo.InvariantCulture);
        }
        public static Dictionary<string, object> Capture(object master, object account)
        {
            // The type is lowercased before the check, so cfd, stock and future pass in any letter
            // case.
            string type = Convert.ToString(Read(master, "InstrumentType"), CultureInfo.InvariantCulture).ToLowerInvariant();
            if (type != "cfd" && type != "stock" && type != "future") throw new InvalidOperationException("SYNC_INSTRUMENT_UNSUPPORTED");
            // The provider is the runtime class name of the connection's Options, or "Unavailable"
            // when the connection or its options are missing.
            object options = Read(Read(account, "Connection"), "Options");
            string provider = options == null ? "Unavailable" : options.GetType().Name;
            return new Dictionary<string, object> {
                { "instrument_type", type },
                { "instrument_currency", CurrencyCode(Read(master, "Currency")) },
                { "account_currency", CurrencyCode(Read(account, "Denomination")) },
                { "point_value", Positive(Read(master, "PointValue")) },
                { "tick_size", Positive(Read(master, "TickSize")) },
                { "provider", provider }
            };
        }
        public static string QueryString(Dictionary<string, object> metadata)
        {
            string query = "";
            // Each pair gets a leading ampersand, so a non-empty result can be appended to an
            // existing query. Only values are escaped, and the cast requires every value to be a
            // string.
            foreach (KeyValuePair<string, object> pair in metadata) query += "&" + pair.Key + "=" + Uri.EscapeDataString((string)pair.Value);
            return query;
        }
        public static Dictionary<string, object> ValidateAndCopy(Dictionary<string, object> metadata, string type, string currency)
        {
            string[] names = { "instrument_type", "instrument_currency", "account_currency", "point_value", "tick_size", "provider" };
            // Exactly the six named keys are required, each holding a string, so an extra or
            // missing key fails.
            if (metadata.Count != names.Length) throw new InvalidOperationException("SYNC_CONTRACT_INVALID");
            Dictionary<string, object> copy = new Dictionary<string, object>();
            foreach (string name in names)
            {
                object value;
                if (!metadata.TryGetValue(name, out value) || !(value is string)) throw new InvalidOperationException("SYNC_CONTRACT_INVALID");
                copy[name] = value;
            }
            // The type and the instrument currency must equal the expected values exactly, with no
            // case folding.
            if ((string)copy["instrument_type"] != type || (string)copy["instrument_currency"] != currency) throw new InvalidOperationException("SYNC_CONTRACT_MISMATCH");
            // These calls are made only to throw on an unsupported currency, and their results are
            // discarded.
            CurrencyCode(copy["instrument_currency"]); CurrencyCode(copy["account_currency"]);
            foreach (string numeric in new[] { "point_value", "tick_size" })
            {
                string text = (string)copy[numeric];
                // The pattern fixes the format before conversion: no sign, exponent, spaces or
                // leading zeros, up to twelve integer digits and one to eight decimals, and \z
                // rejects a trailing newline. Positive then rejects zero and normalizes, so "1.50"
                // is stored as "1.5".
                if (!Regex.IsMatch(text ?? "", @"^(?:0|[1-9][0-9]{0,11})(?:\.[0-9]{1,8})?\z")) throw new InvalidOperationException("SYNC_CONTRACT_VALUE_INVALID");
                copy[numeric] = Positive(text);
            }
            // The comparison happens after normalization, so a stock point value of "1.00" passes
            // as "1".
            if (type == "stock" && (string)copy["point_value"] != "1") throw new InvalidOperationException("SYNC_CONTRACT_VALUE_INVALID");
            string provider = (string)copy["provider"];
            // The provider must be 1 to 128 characters long and contain no control characters.
            if (provider.Length == 0 || provider.Length > 128 || Array.Exists(provider.ToCharArray(), char.IsControl)) throw new InvalidOperationException("SYNC_CONTRACT_INVALID");
            return copy;
        }
    }
}
