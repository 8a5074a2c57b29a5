/*
 * The seam between the sync classes and the journal API: ISyncTransport sends one request and
 * returns its SyncHttpResult, and SyncBasicTransport is the implementation the indicator uses.
 * SyncConnectionException carries a failed setup reply and names it with one of the codes that
 * SyncDiagnostics accepts; its static helpers read the journal's error.code from a reply body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace ObriZa.ApiSync
{
    public interface ISyncTransport
    {
        SyncHttpResult Send(string method, string path, string idempotencyKey, byte[] body);
    }

    public sealed class SyncConnectionException : Exception
    {
        private static readonly string[] RetryCodes = { "BUSY", "UNAVAILABLE", "JOURNAL_OBSERVATION_SCHEMA_MISMATCH", "RATE_LIMITED", "RESPONSE_BUDGET_LIMIT", "BACKLOG_LIMIT" };
        public string Code { get; private set; }

        public SyncConnectionException(int statusCode, string body) : base("SYNC_CONNECTION_FAILED")
        {
            Code = IsProRequired(statusCode, body) ? "PRO_REQUIRED"
                : IsDestinationConflict(statusCode, body) ? "NINJATRADER_DESTINATION_CONFLICT"
                : statusCode == 0 ? "CONNECTION_UNAVAILABLE"
                : statusCode == 401 ? "NOT_AUTHORIZED"
                : statusCode == 400 ? "HTTP_400_INVALID_REQUEST"
                : statusCode == 404 ? "HTTP_404_SYNC_ENDPOINT_DISABLED"
                : statusCode == 429 ? "HTTP_429_RETRY_LATER"
                : statusCode == 503 ? "HTTP_503_SYNC_SETUP_UNAVAILABLE"
                : "ACCOUNT_DISCOVERY_HTTP_FAILED";
        }

        public static bool IsProRequired(int statusCode, string body) { return statusCode == 403 && ErrorCode(body) == "PRO_REQUIRED"; }
        public static bool IsDestinationConflict(int statusCode, string body) { return statusCode == 409 && ErrorCode(body) == "NINJATRADER_DESTINATION_CONFLICT"; }
        public static string RetryCode(string body) { var code = ErrorCode(body); return RetryCodes.Contains(code) ? code : "UNSPECIFIED"; }

        /// <summary>
        /// The body's error.code when it is a string, else null; a body that is not JSON has none.
        /// </summary>
        internal static string ErrorCode(string body)
        {
            try
            {
                var document = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body ?? "");
                var error = document == null || !document.ContainsKey("error") ? null : document["error"] as Dictionary<string, object>;
                return error == null || !error.ContainsKey("code") ? null : error["code"] as string;
            }
            catch { return null; }
        }
    }
}
