/*
 * Decides whether automatic saves may run. A paid Polar license key stored in an ini file is
 * checked first; without one, a signed save counter kept in three places is compared with the
 * trial allowance. Activate, Deactivate and RefreshOnlineAsync call Polar's customer portal over
 * HTTP through Post, parse replies with MiniJson, and hand the resulting key/value record to
 * Apply, which persists it, re-evaluates and raises Changed. RecordSave and ClaimReviewBonus read
 * and then rewrite the trial record under the shared Gate lock, and Current caches the last
 * Evaluate result until one of those paths replaces it. The file also holds the keyboard and idle
 * helpers that send the save chord, a size-capped log, and the settings and ini code that both
 * settings and the license record go through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AutoSaveExpert
{
    /// <summary>
    /// Polar.sh online license for AutoSave Expert, with a trial counted in automatic saves.
    ///
    /// The license server is reached directly from the AutoCAD plug-in through Polar's
    /// customer portal API - the user buys, gets a key by email, pastes it into AutoCAD, done.
    ///
    /// HTTP runs on its own worker threads and only ever talks to the network, the
    /// settings folder, the common application data folder and the registry - never to
    /// AutoCAD objects.
    /// </summary>
    internal static class Licensing
    {
        // Polar's organization id; it is passed as organization_id on every call.
        public const string PolarOrganizationId = "YOUR_POLAR_ORGANIZATION_ID";
        public const string PolarApi = "https://api.polar.sh"; // not configurable; /v1 added per call

        /// <summary>
        /// Opened in the default browser by OpenBuyPage.
        /// </summary>
        public const string BuyUrl = "https://autosave-plugin.example/autosave";
        public const string PriceText = "$5 / month   or   $100 one-time (permanent)";

        // Free successful auto-saves before a license is needed.
        public const int TrialSaves = 100;

        // Added ONCE, permanently, the first time the user marks the product review as
        // done - so leaving a review is rewarded with 100 more saves.
        public const int ReviewBonusSaves = 100;
        public const string ReviewUrl = "https://autosave-plugin.example/autosave#review";
        public const int GraceDays = 14; // how long the license may be "not checked" offline

        /// <summary>
        /// Serializes every read and replacement of _info and _stored, and the read-then-write of
        /// the trial counter. It is a Monitor lock, so when Current, Evaluate or LoadStored take it
        /// while it is already held on the same thread, they re-enter instead of blocking.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Last Evaluate result. It stays null until Current first asks for it, and is then
        /// replaced by Apply, RecordSave and ClaimReviewBonus.
        /// </summary>
        private static LicenseInfo _info;

        // Local copy of the server-issued license. Intentionally lives in its own file:
        // the trial counter must survive this being wrong or deleted.
        private static Dictionary<string, string> _stored;
        /// <summary>
        /// Created on the first Post and reused for every later request, so the 12 second timeout
        /// set on that first call applies to all of them.
        /// </summary>
        private static HttpClient _http;
        /// <summary>
        /// HKCU key whose value "t" holds the registry copy of the trial record.
        /// </summary>
        private const string RegPath = "Software\\AutoSaveExpert";
        /// <summary>
        /// The license record lives apart from the trial stores and is read and written through
        /// Ini.
        /// </summary>
        private static string StoredPath { get { return Path.Combine(Settings.Dir, "license.ini"); } }
        /// <summary>
        /// Raised after license or trial state changes, always outside the Gate lock. When
        /// RefreshOnlineAsync applies an answer it fires on a thread-pool thread, so handlers that
        /// touch UI must marshal to their own thread.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Reads the Windows MachineGuid through the 64-bit registry view, so a 32-bit process sees
        /// the same value. A missing value or any failure yields an empty string instead of an
        /// exception.
        /// </summary>
        private static string MachineGuid
        {
            get
            {
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        return (b == null ? null : b.GetValue("MachineGuid")) as string ?? "";
                }
                catch { return ""; }
            }
        }

        /// <summary>Sent to Polar in the activation's meta, so a lost activation can be
        /// matched to a computer in the support inbox.</summary>
        public static string MachineId
        {
            get
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The fixed prefix keeps this hash apart from the trial signatures, which hash
                    // MachineGuid with their own prefixes.
                    byte[] d = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("AutoSaveExpert|" + MachineGuid));
                    // Only the first 8 hash bytes are kept, which is 16 uppercase hex digits once
                    // the dashes are removed.
                    string h = BitConverter.ToString(d, 0, 8).Replace("-", "");
                    // Groups the 16 digits as four blocks of four, giving the shape
                    // XXXX-XXXX-XXXX-XXXX.
                    return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4);
                }
            }
        }

        // Three independent places keep the counters: a file under %APPDATA%, a file under
        // the common application data folder and a value under HKCU. MachineGuid (not the
        // user name) keeps them on this PC. The bonus is a second number in the same record.
        private static string TrialSign(int n, int b)
        {
            // The HMAC key is the SHA-256 of the versioned prefix plus MachineGuid, so a record
            // signed on one PC does not verify on another. The message covers both numbers, so
            // neither can change without the signature changing. The MAC is hex-encoded, cut to
            // its first 24 characters and lowercased, which is the exact form ParseTrial compares
            // against.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var mac = new System.Security.Cryptography.HMACSHA256(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("ASE-trial-v2|" + MachineGuid))))
                return BitConverter.ToString(mac.ComputeHash(System.Text.Encoding.ASCII.GetBytes("n=" + n + ";b=" + b)))
                    .Replace("-", "").Substring(0, 24).ToLowerInvariant();
        }
        /// <summary>
        /// Verifies the older single-counter record with the same scheme as TrialSign, using its
        /// own prefix and a message of just "n=&lt;count&gt;". Only ParseTrial calls it; WriteTrial
        /// always writes the newer form, so a legacy record is rewritten in the new form on the
        /// next recorded save.
        /// </summary>
        private static string TrialSignLegacy(int n)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var mac = new System.Security.Cryptography.HMACSHA256(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("ASE-trial-v1|" + MachineGuid))))
                return BitConverter.ToString(mac.ComputeHash(System.Text.Encoding.ASCII.GetBytes("n=" + n)))
                    .Replace("-", "").Substring(0, 24).ToLowerInvariant();
        }
        /// <summary>
        /// First copy of the trial record, kept next to settings.ini in the user's roaming folder.
        /// </summary>
        private static string TrialFileA { get { return Path.Combine(Settings.Dir, "state.dat"); } }
        /// <summary>
        /// Second copy, in the machine-wide common application data folder that all users of the PC
        /// share.
        /// </summary>
        private static string TrialFileB
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(common, "AutoSaveExpert", "state.dat");
            }
        }

        // Accepts the current signed "used,bonus" record and the older signed single
        // counter. A non-empty but invalid record is reported as invalid.
        private static bool ParseTrial(string text, out int used, out int bonus, out bool present)
        {
            // Outputs are zeroed first so that every return path leaves defined values.
            used = 0; bonus = 0;
            // Null, empty or whitespace-only text counts as absent and is accepted with zero
            // counts, so a store that was never written does not mark the trial as corrupt.
            present = !string.IsNullOrWhiteSpace(text);
            if (!present) return true;
            // Both formats are "<numbers>:<signature>". Text that does not split into exactly two
            // parts falls through to the failure return.
            string[] p = text.Trim().Split(':');
            // No comma before the colon means the legacy form: "12:<sig>" gives used 12 and bonus
            // 0.
            if (p.Length == 2 && p[0].IndexOf(',') < 0)
            {
                // first signed version: a single counter
                if (int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out used)
                    && used >= 0 && TrialSignLegacy(used) == p[1]) return true;
            }
            else if (p.Length == 2)
            {
                // Current form "used,bonus:<sig>": "37,100:<sig>" gives used 37 and bonus 100 when
                // the signature equals TrialSign(37, 100).
                string[] v = p[0].Split(',');
                if (v.Length == 2
                    && int.TryParse(v[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out used)
                    && int.TryParse(v[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out bonus)
                    && used >= 0 && bonus >= 0 && TrialSign(used, bonus) == p[1]) return true;
            }
            // A failed number parse, a negative number or a signature mismatch all land here with
            // zeroed outputs.
            used = 0; bonus = 0; return false;
        }

        /// <summary>
        /// Merges the three stores by taking the largest used and the largest bonus seen, so
        /// deleting or rolling back one or two copies does not lower the count. For example, two
        /// files holding 5 and 7 with no registry value give used 7.
        /// </summary>
        public static void ReadTrial(out int used, out int bonus)
        {
            used = 0; bonus = 0;
            // Invalid is not the same as absent: it gets an exhausted counter.
            bool corrupt = false;
            foreach (string raw in ReadTrialRaw())
            {
                int u, b; bool p;
                // An invalid store sets the corrupt flag, but the valid stores still contribute
                // their bonus.
                if (!ParseTrial(raw, out u, out b, out p)) { corrupt = true; continue; }
                if (u > used) used = u;
                if (b > bonus) bonus = b;
            }
            // 1000000 exceeds TrialSaves plus any bonus, so Evaluate reports TrialOver. The bonus
            // found in valid stores is kept.
            if (corrupt) used = 1000000;
        }

        /// <summary>
        /// Reads the two files and the registry value, each in its own try, so one unreadable store
        /// still leaves the others. Missing or failed stores come back as null, which ParseTrial
        /// treats as absent.
        /// </summary>
        private static IEnumerable<string> ReadTrialRaw()
        {
            string a = null, bb = null, reg = null;
            try { if (File.Exists(TrialFileA)) a = File.ReadAllText(TrialFileA); } catch { }
            try { if (File.Exists(TrialFileB)) bb = File.ReadAllText(TrialFileB); } catch { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                    reg = k == null ? null : k.GetValue("t") as string;
            }
            catch { }
            return new string[] { a, bb, reg };
        }

        /// <summary>
        /// Writes the same signed record to all three stores. Each write is independent and its
        /// failure is swallowed, so ReadTrial's maximum still holds the count as long as one copy
        /// was saved.
        /// </summary>
        private static void WriteTrial(int used, int bonus)
        {
            // Always the current form: used 3 and bonus 0 become "3,0:" followed by TrialSign(3,
            // 0).
            string v = used + "," + bonus + ":" + TrialSign(used, bonus);
            try { Directory.CreateDirectory(Path.GetDirectoryName(TrialFileA)); File.WriteAllText(TrialFileA, v); } catch { }
            try { Directory.CreateDirectory(Path.GetDirectoryName(TrialFileB)); File.WriteAllText(TrialFileB, v); } catch { }
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue("t", v); } catch { }
        }

        /// <summary>Adds the review bonus exactly once; later calls (or a lost race) do nothing.
        /// True only when the bonus was actually granted by this call.</summary>
        public static bool ClaimReviewBonus()
        {
            // The read, the check and the write all happen under Gate, so two concurrent claims
            // cannot both see bonus 0 and both return true.
            lock (Gate)
            {
                int used, bonus;
                ReadTrial(out used, out bonus);
                if (bonus > 0) return false;                    // already rewarded
                // The used count is carried over unchanged; only the bonus field goes from 0 to
                // ReviewBonusSaves.
                WriteTrial(used, ReviewBonusSaves);
                // Re-evaluating inside the lock makes Current show the larger total before Changed
                // fires.
                _info = Evaluate();
            }
            if (Changed != null) Changed();
            return true;
        }

        /// <summary>True while the bonus can still be claimed (never for a licensed copy).</summary>
        public static bool ReviewBonusAvailable
        {
            get
            {
                // Reads the stores without Gate. ClaimReviewBonus repeats the bonus check under
                // the lock, and that check decides whether the bonus is granted.
                int used, bonus;
                ReadTrial(out used, out bonus);
                return bonus == 0 && Current.Kind != LicenseKind.Licensed;
            }
        }

        public static LicenseInfo Current
        {
            // Evaluates once and then returns the cached object until a state change replaces it,
            // so trial or license files changed on disk are not noticed before then.
            get { lock (Gate) { return _info ?? (_info = Evaluate()); } }
        }

        /// <summary>Checked before every automatic save (an event can arrive once more just
        /// after the license run out). A licensed copy always saves.</summary>
        public static bool CanAutoSave { get { return Current.Kind != LicenseKind.TrialOver; } }

        /// <summary>Counts one automatic save against an active trial (licensed copies are
        /// never counted: a machine that loses its activation must not lose its job).</summary>
        public static LicenseInfo RecordSave()
        {
            // The licensed check, the read and the increment run under one lock, so two saves
            // recorded at once cannot write the same count. Current re-enters the Gate already
            // held here.
            lock (Gate)
            {
                // A licensed copy returns without touching the counter, so saves made while
                // licensed never use up the trial.
                if (Current.Kind == LicenseKind.Licensed) return _info;
                int used, bonus;
                ReadTrial(out used, out bonus);
                // Increments the merged maximum and writes it to every store, which also restores
                // any copy that was missing or behind.
                WriteTrial(used + 1, bonus);
                _info = Evaluate();
            }
            if (Changed != null) Changed();
            return _info;
        }

        /// <summary>
        /// Any stored key decides the outcome alone; the trial counter is consulted only when no
        /// key is stored. A key that fails its checks therefore gives TrialOver even when trial
        /// saves are left.
        /// </summary>
        private static LicenseInfo Evaluate()
        {
            var s = LoadStored();
            if (s != null && s.ContainsKey("Key") && s["Key"] != "")
            {
                // Val returns "" for a missing entry, so an absent Status fails the granted test
                // and is reported as "not active".
                string status = Val(s, "Status");
                DateTime? expires = ParseDate(Val(s, "Expires"));
                DateTime? checkedAt = ParseDate(Val(s, "LastCheck"));
                string problem = null;
                // The checks run in order and the first one that fails sets the note: status not
                // granted, then an expiry in the past, then a LastCheck that is missing or older
                // than GraceDays. With GraceDays 14, a last check 15 days ago yields the offline
                // note, while one 13 days ago still passes.
                if (!status.Equals("granted", StringComparison.OrdinalIgnoreCase))
                    problem = "Your license is " + (status == "" ? "not active" : status) + ".";
                else if (expires.HasValue && expires.Value < DateTime.UtcNow)
                    problem = "Your license expired on " + expires.Value.ToLocalTime().ToString("yyyy-MM-dd") + ". Renew it to continue.";
                else if (checkedAt == null || (DateTime.UtcNow - checkedAt.Value).TotalDays > GraceDays)
                    problem = "The license could not be checked online for more than " + GraceDays + " days. Connect to the internet once.";
                // An empty Expires parses to null, so it never triggers the expiry check and
                // ExpiresUtc stays null.
                if (problem == null)
                    return new LicenseInfo { Kind = LicenseKind.Licensed, Email = Val(s, "Email"), ExpiresUtc = expires };

                // The paid license exists but cannot be shown as valid right now. Fail closed
                // for saving and keep the reason as a note.
                return new LicenseInfo { Kind = LicenseKind.TrialOver, SavesUsed = TrialSaves, Total = TrialSaves, Note = problem };
            }

            // No usable key is stored, so the trial counters decide.
            int used, bonus;
            ReadTrial(out used, out bonus);
            // Total is TrialSaves plus bonus: with bonus 100 it is 200. Used 150 gives Trial at
            // 150 of 200; used 250 gives TrialOver with SavesUsed clamped to 200.
            int total = TrialSaves + bonus;
            return new LicenseInfo
            {
                Kind = used >= total ? LicenseKind.TrialOver : LicenseKind.Trial,
                SavesUsed = Math.Min(used, total),
                Total = total
            };
        }

        /// <summary>
        /// Returns "" rather than null for a missing key, so callers can compare with "" and call
        /// string methods directly.
        /// </summary>
        private static string Val(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }
        /// <summary>
        /// Text without an offset is taken as UTC and text with an offset is converted to UTC, so
        /// the result compares directly with DateTime.UtcNow. Empty or unparsable text gives null,
        /// which Evaluate treats as never checked or as no expiry.
        /// </summary>
        private static DateTime? ParseDate(string s)
        {
            DateTime d;
            if (string.IsNullOrEmpty(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) return null;
            return d;
        }

        /// <summary>
        /// Reads license.ini once and caches the dictionary. Apply(null) clears the cache, so the
        /// next call reads the file again after it has been deleted. Ini.Read gives an empty
        /// dictionary for a missing file, which Evaluate treats like no key; read errors are not
        /// caught here.
        /// </summary>
        private static Dictionary<string, string> LoadStored() { lock (Gate) return _stored ?? (_stored = Ini.Read(StoredPath)); }
        /// <summary>
        /// The one place that replaces the license record: it sets the cache, writes or deletes the
        /// file, and re-evaluates under Gate, then raises Changed outside the lock.
        /// </summary>
        private static void Apply(Dictionary<string, string> s)
        {
            lock (Gate)
            {
                _stored = s;
                // Ini.Write swallows its own errors, so a failed write still leaves the new record
                // active in memory for this session.
                if (s != null) Ini.Write(StoredPath, s);
                else { try { File.Delete(StoredPath); } catch { } }
                _info = Evaluate();
            }
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Outcome of one request. NetError is set only when sending or reading threw; otherwise
        /// Code carries the HTTP status and Json the parsed body, or null when the body was empty
        /// or did not parse.
        /// </summary>
        private sealed class Reply { public int Code; public object Json; public string NetError; }

        private static Reply Post(string action, string body)
        {
            try
            {
                // Adds TLS 1.2 to the allowed protocols without removing others. This changes
                // ServicePointManager for the whole process, not just this client.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                if (_http == null) _http = new HttpClient() { Timeout = TimeSpan.FromSeconds(12) };
                // The async calls run on the thread pool, so a caller that already has a
                // synchronization context cannot deadlock this helper.
                using (var req = new HttpRequestMessage(HttpMethod.Post, PolarApi + "/v1/customer-portal/license-keys/" + action))
                {
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    // The caller blocks here, so Activate and Deactivate can wait up to the client
                    // timeout. A timeout surfaces as an exception and becomes NetError.
                    var resp = Task.Run(() => _http.SendAsync(req)).GetAwaiter().GetResult();
                    string txt = Task.Run(() => resp.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                    object json = null;
                    // Parser exceptions are swallowed here. A body that does not parse leaves Json
                    // null, which Activate then treats like a refusal.
                    if (!string.IsNullOrWhiteSpace(txt)) { try { json = MiniJson.Parse(txt); } catch { } }
                    // Non-success statuses do not throw; they come back as Code for the caller to
                    // judge.
                    return new Reply { Code = (int)resp.StatusCode, Json = json };
                }
            }
            catch (Exception ex) { return new Reply { NetError = (ex.InnerException ?? ex).Message }; }
        }

        /// <summary>
        /// Turns a refused call into user text. A 404 is checked first; then any detail mentioning
        /// "limit" is read as the activation limit; otherwise the detail is shown, or the status
        /// when there is no detail. For example, a 422 with no detail gives "... (HTTP 422)."
        /// </summary>
        private static string ServerMessage(int code, object json)
        {
            // Get returns "" when the body is null, is not an object, or has no string detail, so
            // the IndexOf below works on any reply.
            string detail = MiniJson.Get(json, "detail");
            if (code == 404) return "This key was not found. Check that it was copied completely and is from an AutoSave Expert purchase.";
            if (detail.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This key is already activated on another computer. Deactivate it there first "
                     + "(Settings → License → Deactivate), or contact support.";
            return "The license server refused the key" + (detail != "" ? ": " + detail : " (HTTP " + code + ").");
        }

        /// <summary>Verifies a key against Polar and, on success, stores the activation here.
        /// Returns a message to show to the user.</summary>
        public static string Activate(string key, out bool ok)
        {
            ok = false;
            // Null counts as empty, and surrounding whitespace from pasting is removed before the
            // key is sent and stored.
            key = (key ?? "").Trim();
            if (key.Length < 1) return "Paste the license key first.";
            // Every string goes through Quote, so quotes or control characters in the key or the
            // machine name cannot break the JSON body. The label is the Windows computer name, and
            // meta.machine is the hashed MachineId.
            var r = Post("activate", "{\"key\":" + MiniJson.Quote(key) + ",\"organization_id\":" + MiniJson.Quote(PolarOrganizationId)
                                     + ",\"label\":" + MiniJson.Quote(Environment.MachineName)
                                     + ",\"meta\":{\"machine\":" + MiniJson.Quote(MachineId) + "}}");
            if (r.NetError != null) return "Could not reach the license server: " + r.NetError + "\nCheck your internet connection and try again.";
            // Only a 2xx reply with a parsable body activates. A 2xx with an empty or unparsable
            // body falls through to ServerMessage.
            if (r.Code >= 200 && r.Code < 300 && r.Json != null)
            {
                // Polar's activate answer is the activation wrapped in its license key:
                // {"id": <activation id>, "license_key": {"status": ..., "expires_at": ..., ...}}.
                // validate returns the license key directly - source the status field accordingly.
                object src = MiniJson.Child(r.Json, "license_key") ?? r.Json;
                string status = MiniJson.Get(src, "status");
                if (!status.Equals("granted", StringComparison.OrdinalIgnoreCase))
                    return "This key is " + (status == "" ? "not active" : status) + ".";
                var s = new Dictionary<string, string>();
                s["Key"] = key;
                // The activation id comes from the root of the reply, not from license_key;
                // Deactivate and RefreshOnlineAsync send it later.
                s["ActivationId"] = MiniJson.Get(r.Json, "id");
                s["Status"] = "granted";
                s["Email"] = MiniJson.Get(src, "customer", "email");
                s["Expires"] = MiniJson.Get(src, "expires_at");
                // Stamping LastCheck now starts the GraceDays window at activation, and the "o"
                // round-trip format parses back through ParseDate.
                s["LastCheck"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                // Apply persists the record and fires Changed, so Current is already Licensed when
                // the success text is returned.
                Apply(s);
                ok = true;
                return "License activated on this computer. Thank you!";
            }
            return ServerMessage(r.Code, r.Json);
        }

        /// <summary>Frees the activation so the key can be used on another computer. The local
        /// license is removed even if the server cannot be reached (the server then keeps
        /// counting this machine until support frees it).</summary>
        public static string Deactivate()
        {
            var s = LoadStored();
            string message = "License removed from this computer.";
            // Without both a key and an activation id there is nothing the server can free, so
            // only the local record is removed.
            if (s != null && Val(s, "Key") != "" && Val(s, "ActivationId") != "")
            {
                var r = Post("deactivate", "{\"key\":" + MiniJson.Quote(Val(s, "Key")) + ",\"organization_id\":"
                            + MiniJson.Quote(PolarOrganizationId) + ",\"activation_id\":" + MiniJson.Quote(Val(s, "ActivationId")) + "}");
                // Only a network failure changes the message. A refusal from the server is not
                // reported, and the local license is removed either way.
                if (r.NetError != null) message += "\nThe server could not be reached, so this computer is still counted. Contact support to free it.";
            }
            // Always runs, so this copy stops being licensed and falls back to the trial counter.
            Apply(null);
            return message;
        }
        /// <summary>At most once every 12 h, re-check the stored key. A revoked key stops
        /// working once the answer arrives; a network error keeps the last answer.</summary>
        public static void RefreshOnlineAsync()
        {
            // Returns at once. The request runs on a thread-pool thread and applies its result
            // through Apply.
            var s = LoadStored();
            if (s == null || Val(s, "Key") == "") return;
            DateTime? last = ParseDate(Val(s, "LastCheck"));
            // Throttles on the stored LastCheck: a check 5 hours ago skips the request, while one
            // 13 hours ago, or a missing or unparsable time, goes ahead. Only an answered request
            // moves LastCheck, so an offline machine tries again on every call.
            if (last != null && (DateTime.UtcNow - last.Value).TotalHours < 12) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Validate answers with the license key itself at the root, so fields are read
                    // from r.Json directly rather than from a license_key child.
                    var r = Post("validate", "{\"key\":" + MiniJson.Quote(Val(s, "Key")) + ",\"organization_id\":"
                        + MiniJson.Quote(PolarOrganizationId) + ",\"activation_id\":" + MiniJson.Quote(Val(s, "ActivationId")) + "}");
                    if (r.NetError != null) return;                      // offline - keep going until LastCheck is >GraceDays old
                    // Works on a copy, so the cached dictionary stays unchanged until Apply swaps
                    // in the new record as a whole.
                    var n = new Dictionary<string, string>(s);
                    if (r.Code >= 200 && r.Code < 300 && r.Json != null)
                    {
                        // The stored status is lowercased; Evaluate compares it case-insensitively
                        // and shows the stored text in its note.
                        n["Status"] = MiniJson.Get(r.Json, "status").ToLowerInvariant();
                        n["Expires"] = MiniJson.Get(r.Json, "expires_at");
                        n["LastCheck"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                        Apply(n);
                    }
                    else if (r.Code == 404)
                    {
                        // A 404 is recorded as "revoked", so Evaluate fails the key at once. Other
                        // error codes change nothing, and LastCheck keeps ageing toward GraceDays.
                        n["Status"] = "revoked";
                        n["LastCheck"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                        Apply(n);
                    }
                }
                catch (Exception ex) { Log.Write("license refresh failed: " + ex.Message); }
            });
        }

        public static void OpenBuyPage()
        {
            // UseShellExecute lets Windows open the address in the default browser; failures are
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true }); }
            catch { }
        }
    }

    // ------------------------ minimal JSON reader -------------------------
    // The Polar responses used here are small and shallow, so a tiny reader is enough.
    internal static class MiniJson
    {
        /// <summary>
        /// Reads one value from the start of the text. Objects become Dictionary&lt;string,
        /// object&gt;, arrays List&lt;object&gt;, strings string, and the literal null becomes
        /// null; every other token, such as a number, true or false, is kept as its raw text. Input
        /// is expected to be well formed: malformed text can throw an index error, which Post
        /// catches.
        /// </summary>
        public static object Parse(string s) { int i = 0; return Value(s, ref i); }
        /// <summary>
        /// Walks nested object keys, as in Get(json, "customer", "email"). It returns "" as soon as
        /// a step is not an object or lacks the key, and also when the final value is not a string.
        /// Numbers stay as raw text, so they are returned as well.
        /// </summary>
        public static string Get(object o, params string[] path)
        {
            foreach (string p in path)
            {
                var d = o as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out o)) return "";
            }
            return o as string ?? "";
        }
        /// <summary>
        /// Returns the value under one key, or null when o is not an object or lacks the key, which
        /// lets Activate fall back to the root.
        /// </summary>
        public static object Child(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }
        public static string Quote(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s ?? "")
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: if (c < ' ') b.Append("\\u" + ((int)c).ToString("x4")); else b.Append(c); break;
                }
            return b.Append('"').ToString();
        }
        private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        private static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Dispatches on the first non-space character; reading past the end throws.
            switch (s[i])
            {
                case '{':
                    {
                        var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                        if (s[i] == '}') { i++; return d; }
                        for (;;)
                        {
                            // The character after the key is skipped without checking that it is a
                            // colon.
                            Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i); i++; // :
                            d[k] = Value(s, ref i); Ws(s, ref i);
                            if (s[i] == ',') { i++; continue; }
                            // Any character other than a comma is taken as the closing brace.
                            i++; return d;
                        }
                    }
                // Arrays follow the same pattern as objects: a comma continues, and any other
                // character ends the list.
                case '[': { var l = new List<object>(); i++; Ws(s, ref i); if (s[i] == ']') { i++; return l; } for (; ; ) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } i++; return l; } }
                case '"': return Str(s, ref i);
                default:
                    {
                        // Bare tokens run until a comma, a closing bracket or brace, or
                        // whitespace, so 42 gives "42" and true gives "true".
                        int st = i; while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
                        string t = s.Substring(st, i - st); return t == "null" ? null : (object)t;
                    }
            }
        }
        /// <summary>
        /// Expects i on the opening quote and leaves it just past the closing quote.
        /// </summary>
        private static string Str(string s, ref int i)
        {
            i++; var b = new StringBuilder();
            while (s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    i++;
                    switch (s[i])
                    {
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u': b.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                        // Escapes with no special meaning here, such as \" \\ and \/, append the
                        // escaped character itself.
                        default: b.Append(s[i]); break;
                    }
                }
                else b.Append(s[i]);
                i++;
            }
            i++;
            return b.ToString();
        }
    }

    // ------------------------------- native input ------------------------------
    internal static class Native
    {
        // Keyboard input for the configurable save chord, window helpers and idle detection.

        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
        /// <summary>
        /// Used with map type 0 in Key to look up the scan code for a virtual-key code.
        /// </summary>
        [DllImport("user32.dll")] internal static extern uint MapVirtualKey(uint code, uint mapType);
        [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO p);

        // virtual key codes used by the chord recorder
        internal const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B;
        internal const int VK_LBUTTON = 1, VK_RBUTTON = 2, VK_MBUTTON = 4;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
        internal const int SW_RESTORE = 9;

        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] internal static extern bool IsWindowEnabled(IntPtr h);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr h);

        /// <summary>
        /// Time since the last keyboard or mouse input in this session. Returns 0 when Windows
        /// fails the call, which reads as not idle.
        /// </summary>
        internal static double IdleSeconds()
        {
            // cbSize must be set before the call, or GetLastInputInfo fails.
            LASTINPUTINFO li = new LASTINPUTINFO(); li.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LASTINPUTINFO));
            if (!GetLastInputInfo(ref li)) return 0;
            // Both tick counts are 32-bit and wrap about every 49.7 days. Unchecked subtraction
            // followed by a cast to uint still gives the elapsed milliseconds across a wrap:
            // dwTime 4294967000 and TickCount 200 after the wrap give 496 ms, which is 0.496
            // seconds.
            unchecked { return (uint)(Environment.TickCount - (int)li.dwTime) / 1000.0; }
        }

        /// <summary>
        /// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
        /// </summary>
        internal static bool IsDown(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        // Some keys need the KEYEVENTF_EXTENDEDKEY flag (arrows, Home/End/Insert/Delete)
        // so the target does not receive the numeric-keypad equivalent.
        private static bool IsExtended(int vk)
        {
            return vk == 0x21 || vk == 0x22 || vk == 0x23 || vk == 0x24   // page up/down, end, home
                || vk == 0x2D || vk == 0x2E                              // ins, del
                || (vk >= 0x25 && vk <= 0x28);                           // arrows
        }

        // Presses and releases a whole chord as ONE batch: the keys go down in order,
        // then up in reverse order. Returns false if Windows rejected any event.
        internal static bool PressChord(int[] vks)
        {
            // Ctrl+S becomes Ctrl down, S down, S up, Ctrl up. All four events go in one SendInput
            // call, so other input cannot interleave inside the chord.
            var list = new System.Collections.Generic.List<INPUT>();
            foreach (int vk in vks) list.Add(Key(vk, false));
            for (int i = vks.Length - 1; i >= 0; i--) list.Add(Key(vks[i], true));
            INPUT[] inputs = list.ToArray();
            // SendInput returns how many events it inserted, so anything short of the full count
            // is reported as false.
            return SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf(typeof(INPUT))) == inputs.Length;
        }

        /// <summary>
        /// Builds one keyboard INPUT. Type 1 marks keyboard input, and both the virtual-key code
        /// and its scan code from MapVirtualKey are filled in.
        /// </summary>
        private static INPUT Key(int vk, bool up)
        {
            uint flags = (up ? KEYEVENTF_KEYUP : 0) | (IsExtended(vk) ? KEYEVENTF_EXTENDEDKEY : 0);
            INPUT i = new INPUT { type = 1 };
            i.U.ki = new KEYBDINPUT { wVk = (ushort)vk, wScan = (ushort)MapVirtualKey((uint)vk, 0), dwFlags = flags };
            return i;
        }

        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        private struct INPUT { public uint type; public InputUnion U; }
        /// <summary>
        /// The union overlays the mouse and keyboard records at offset 0, so INPUT has the size
        /// SendInput expects. MOUSEINPUT is the larger member and sets that size.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct InputUnion { [System.Runtime.InteropServices.FieldOffset(0)] public MOUSEINPUT mi; [System.Runtime.InteropServices.FieldOffset(0)] public KEYBDINPUT ki; }
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    }

    internal static class Log
    {
        private static readonly object Gate = new object();
        internal static string FilePath { get { return System.IO.Path.Combine(Settings.Dir, "log.txt"); } }
        /// <summary>
        /// Appends one timestamped line to log.txt in the settings folder. Once the file passes 200
        /// KiB it is deleted and started over, and every error is swallowed, so a call to Write
        /// never throws into its caller.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    System.IO.Directory.CreateDirectory(Settings.Dir);
                    var fi = new System.IO.FileInfo(FilePath);
                    if (fi.Exists && fi.Length > 200 * 1024) fi.Delete();
                    System.IO.File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    // -------------------------------------------------------------- settings --
    internal sealed class Settings
    {
        /// <summary>
        /// Roaming application data folder shared by settings.ini, license.ini, state.dat and
        /// log.txt.
        /// </summary>
        public static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoSaveExpert"); } }
        private static string FilePath { get { return System.IO.Path.Combine(Dir, "settings.ini"); } }

        public bool Enabled = true;
        public int IntervalMinutes = 5;
        public int IdleSeconds = 3;
        public string Hotkey = "Ctrl+S";     // chord "A+B" or "A+B+C"
        public bool OnlyIfModified = true;
        public bool ShowNotification = true;
        public bool UseKey = true;
        public bool AllOpen = false;    // opt-in

        /// <summary>The configured chord, or the default chord if the stored text does not parse.
        /// A chord that parses but is not valid (a plain "S") is returned as it is, for SaveNow to refuse.</summary>
        public Hotkey GetHotkey()
        {
            Hotkey h;
            // Operator precedence makes this (parsed || has a key) ? h : default, so text that
            // fails parsing but still produced a key is returned as it is.
            return AutoSaveExpert.Hotkey.TryParse(Hotkey, out h) || h.Key != System.Windows.Forms.Keys.None ? h : AutoSaveExpert.Hotkey.Default;
        }

        /// <summary>
        /// A missing file gives all defaults, and each value falls back to its default when absent.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                var d = Ini.Read(FilePath);
                s.Enabled = Ini.Bool(d, "Enabled", s.Enabled);
                // Clamped to 1..240 minutes, so 0 becomes 1 and 500 becomes 240.
                s.IntervalMinutes = Math.Max(1, Math.Min(240, Ini.Int(d, "IntervalMinutes", s.IntervalMinutes)));
                // Idle wait is clamped to 0..120 seconds.
                s.IdleSeconds = Math.Max(0, Math.Min(120, Ini.Int(d, "IdleSeconds", s.IdleSeconds)));
                string hk; Hotkey probe;
                // A stored hotkey that does not parse is dropped, and the default text is kept.
                if (d.TryGetValue("Hotkey", out hk) && AutoSaveExpert.Hotkey.TryParse(hk, out probe)) s.Hotkey = hk;
                s.OnlyIfModified = Ini.Bool(d, "OnlyIfModified", s.OnlyIfModified);
                s.ShowNotification = Ini.Bool(d, "ShowNotification", s.ShowNotification);
                s.UseKey = Ini.Bool(d, "UseKey", s.UseKey);
                s.AllOpen = Ini.Bool(d, "AllOpen", s.AllOpen);
            }
            catch { }
            // If an exception stops reading part-way, the values already read are kept and the
            // rest stay at their defaults.
            return s;
        }

        /// <summary>
        /// Booleans are written as "1"/"0" and numbers in the invariant culture, matching what
        /// Ini.Bool and Ini.Int read back.
        /// </summary>
        public void Save()
        {
            var d = new Dictionary<string, string>
            {
                ["Enabled"] = Enabled ? "1" : "0",
                ["IntervalMinutes"] = IntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["IdleSeconds"] = IdleSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Hotkey"] = Hotkey,
                ["OnlyIfModified"] = OnlyIfModified ? "1" : "0",
                ["ShowNotification"] = ShowNotification ? "1" : "0",
                ["UseKey"] = UseKey ? "1" : "0",
                ["AllOpen"] = AllOpen ? "1" : "0"
            };
            Ini.Write(FilePath, d);
        }
    }

    internal static class Ini
    {
        /// <summary>
        /// Keys are compared case-insensitively, and a missing file gives an empty dictionary; read
        /// errors are not caught here.
        /// </summary>
        public static Dictionary<string, string> Read(string path)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!System.IO.File.Exists(path)) return d;
            foreach (string line in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". Lines with no
                // '=' or starting with '=' are skipped, and a repeated key keeps its last value.
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        public static bool Bool(Dictionary<string, string> d, string k, bool def)
        {
            string v; if (!d.TryGetValue(k, out v)) return def;
            // Only "1" or "true" in any case count as true. Any other value that is present is
            // false, not the default.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static int Int(Dictionary<string, string> d, string k, int def)
        {
            string v; int n;
            // Missing or non-integer values fall back to the default.
            return d.TryGetValue(k, out v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : def;
        }

        /// <summary>
        /// Writes the whole dictionary to a temporary file next to the target, then deletes the
        /// target and moves the temporary file into place, so a failure while writing leaves the
        /// old file intact. All errors are swallowed.
        /// </summary>
        public static void Write(string path, Dictionary<string, string> d)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var sb = new System.Text.StringBuilder();
                foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                string tmp = path + ".tmp";
                // UTF-8 without a byte order mark, matching the UTF-8 read in Read.
                System.IO.File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
            }
            catch { }
        }
    }
}
