/*
 * Gates AutoCAD tools behind a licence that an online academy grants, and derives layer names for
 * plant records. AcademyLicenseClient runs a device-style sign-in: it posts a hashed secret, opens
 * a browser link, polls until a token arrives, and then keeps asking for short leases.
 * AcademyAccess owns the single client, loads any saved token, re-checks on a one-second timer,
 * and builds the WPF activation panel. AcademyTokenStore keeps the token in a file encrypted with
 * Windows DPAPI. Shared client state sits under one lock, and a generation counter makes late
 * async replies from cancelled attempts do nothing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valbeno.OfficeTools
{
    /// <summary>
    /// The field names match the JSON keys in server replies; a key that is missing leaves its
    /// default (null, 0 or false), so a missing lease_seconds of 0 fails the lease check.
    /// </summary>
    [DataContract]
    sealed class AcademyReply
    {
        [DataMember] public string device_code, user_code, verification_uri, token, product, error_code;
        [DataMember] public int interval, expires_in, lease_seconds;
        [DataMember] public bool authorized, revoked;
    }

    /// <summary>
    /// Tracks one account token and the time its lease runs out; every read or write of token,
    /// deadline, generation, checking and attempt happens under sync.
    /// </summary>
    sealed class AcademyLicenseClient
    {
        internal const string Origin = "https://academy.example";
        readonly HttpClient http;
        readonly object sync = new object();
        /// <summary>
        /// This returns seconds on a monotonic scale and can be injected so that lease expiry can
        /// be driven without waiting in real time.
        /// </summary>
        readonly Func<double> clock;
        string token;
        /// <summary>
        /// Restore, Login, Logout and Cancel each increment this; async work saves the value at its
        /// start and drops its result if the value has changed since.
        /// </summary>
        int generation;
        /// <summary>
        /// An absolute time on the clock scale; 0 means locked even while a token is held.
        /// </summary>
        double deadline;
        /// <summary>
        /// This stops overlapping status checks, so a Refresh that starts while another is running
        /// returns without doing anything.
        /// </summary>
        bool checking;
        CancellationTokenSource attempt;
        internal string Message { get; private set; } = "الأداة مقفولة. سجّل الدخول ويلزم إذن AutoCAD من إدارة الأكاديمية.";
        /// <summary>
        /// The tool is usable only while a token exists and the clock is still before the last
        /// lease deadline.
        /// </summary>
        internal bool Allowed { get { lock (sync) return token != null && clock() < deadline; } }
        internal bool SignedIn { get { lock (sync) return token != null; } }
        internal AcademyLicenseClient(HttpMessageHandler handler = null, Func<double> now = null)
        {
            HttpMessageHandler value = handler;
            // The default handler follows no redirects and sends no cookies, so each reply comes
            // straight from Origin.
            if (handler == null) { var direct = new HttpClientHandler(); direct.AllowAutoRedirect = false; direct.UseCookies = false; value = direct; }
            http = new HttpClient(value) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 65536 };
            // Stopwatch ticks divided by Frequency give seconds that do not jump when the wall
            // clock changes.
            clock = now ?? delegate { return (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency; };
        }
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters.
        /// </summary>
        static string RandomSecret() { byte[] value = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value); return Hex(value); }
        /// <summary>
        /// The SHA-256 of the verifier is sent at sign-in start, and the verifier itself goes only
        /// with the exchange, so the server can link the two requests.
        /// </summary>
        static string Challenge(string value) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
        internal static bool TrustedVerification(string value, string code)
        {
            Uri parsed; Uri origin = new Uri(Origin);
            // The link must be https on Origin's host and default port, with no user info or
            // fragment, the exact path, and a query that is exactly ?code= plus the user code; the
            // same link on port 8443, or with an extra query key, fails.
            return Uri.TryCreate(value, UriKind.Absolute, out parsed) && parsed.Scheme == "https" && parsed.Host == origin.Host && parsed.IsDefaultPort && parsed.UserInfo.Length == 0 && parsed.AbsolutePath == "/autocad/authorize" && parsed.Fragment.Length == 0 && parsed.Query == "?code=" + code;
        }
        /// <summary>
        /// A null body sends a GET; any other body is posted as JSON. Both return the HTTP status
        /// with the parsed reply.
        /// </summary>
        async Task<Tuple<System.Net.HttpStatusCode, AcademyReply>> Send(string path, Dictionary<string, object> body, string bearer, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Origin + "/api/v1/autocad/" + path))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (body != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The simple dictionary format writes the pairs as a plain JSON object
                        // such as {"remember":true}, not as a list of key/value records.
                        new DataContractJsonSerializer(typeof(Dictionary<string, object>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(stream, body);
                        request.Content = new ByteArrayContent(stream.ToArray());
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    }
                }
                using (HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // The body is parsed whatever the status code, so callers read error_code and
                    // token from error replies too; replies over 65536 bytes fail at the client
                    // buffer limit.
                    byte[] raw = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    AcademyReply parsed;
                    // A body that is not JSON, such as an HTML page, becomes an IOException
                    // carrying a user-facing message.
                    try { using (MemoryStream stream = new MemoryStream(raw)) parsed = (AcademyReply)new DataContractJsonSerializer(typeof(AcademyReply)).ReadObject(stream); }
                    catch { throw new IOException("خدمة ترخيص AutoCAD غير متاحة أو لم يتم نشرها بعد."); }
                    return Tuple.Create(response.StatusCode, parsed);
                }
            }
        }
        /// <summary>
        /// A restored token starts locked with deadline 0 until a Refresh confirms a lease.
        /// </summary>
        internal void Restore(string saved) { lock (sync) { generation++; attempt?.Cancel(); token = saved; deadline = 0; Message = "يلزم التحقق من الترخيص عبر الموقع."; } }
        /// <summary>
        /// The flow returns the new token after one status check, calling open with the link and
        /// code for the user to approve; it throws on a bad reply, timeout or cancellation.
        /// </summary>
        internal async Task<string> Login(bool remember, Action<string, string> open)
        {
            CancellationToken ct; int epoch;
            // Starting a sign-in cancels any earlier attempt, clears the token and caps this
            // attempt at five minutes through the cancellation token.
            lock (sync) { attempt?.Cancel(); attempt = new CancellationTokenSource(TimeSpan.FromMinutes(5)); ct = attempt.Token; epoch = ++generation; token = null; deadline = 0; Message = "في انتظار تسجيل الدخول والموافقة في المتصفح."; }
            string verifier = RandomSecret();
            try
            {
                Tuple<System.Net.HttpStatusCode, AcademyReply> started = await Send("auth/device", new Dictionary<string, object> { {"challenge", Challenge(verifier)}, {"remember", remember} }, null, ct);
                if (started.Item1 != System.Net.HttpStatusCode.OK) throw new IOException("تعذر بدء ربط حساب الأكاديمية.");
                AcademyReply pair = started.Item2;
                // The device code must be 64 characters and the user code 10, and the link must
                // pass TrustedVerification against that same user code before any browser opens.
                if (string.IsNullOrEmpty(pair.device_code) || pair.device_code.Length != 64 || string.IsNullOrEmpty(pair.user_code) || pair.user_code.Length != 10 || !TrustedVerification(pair.verification_uri, pair.user_code)) throw new IOException("رابط ربط الحساب غير صالح.");
                // The server may give at most 600 seconds to approve and a poll interval of 1 to
                // 60 seconds.
                if (pair.expires_in <= 0 || pair.expires_in > 600 || pair.interval < 1 || pair.interval > 60) throw new IOException("مهلة ربط غير صالحة.");
                // If Cancel or Logout ran during the request, the browser is not opened.
                lock (sync) { if (epoch != generation) throw new OperationCanceledException(); }
                open(pair.verification_uri, pair.user_code);
                // Polling ends after the shorter of expires_in and 300 seconds; with expires_in
                // 600 the window is 300 seconds.
                double until = clock() + Math.Min(pair.expires_in, 300);
                while (clock() < until)
                {
                    // The wait is never under five seconds: an interval of 2 still waits 5, and 30
                    // waits 30.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, pair.interval)), ct);
                    Tuple<System.Net.HttpStatusCode, AcademyReply> poll = await Send("auth/exchange", new Dictionary<string, object> { {"device_code", pair.device_code}, {"verifier", verifier} }, null, ct);
                    // Only 202 with AUTHORIZATION_PENDING keeps polling; any other status without
                    // a token ends the attempt.
                    if (poll.Item1 == System.Net.HttpStatusCode.Accepted && poll.Item2.error_code == "AUTHORIZATION_PENDING") continue;
                    if (poll.Item1 != System.Net.HttpStatusCode.OK || string.IsNullOrWhiteSpace(poll.Item2.token)) throw new IOException("انتهت محاولة الربط أو الحساب غير فعال. ابدأ تسجيل الدخول مجددًا.");
                    lock (sync) { if (epoch != generation) throw new OperationCanceledException(); token = poll.Item2.token; deadline = 0; }
                    // The token alone does not unlock the tool; this check sets the first lease or
                    // records why it was refused.
                    await Refresh();
                    // A 401 during that check nulls the token, so the caller can receive null
                    // here.
                    lock (sync) { if (epoch != generation) throw new OperationCanceledException(); return token; }
                }
                throw new IOException("انتهت مهلة الموافقة. أعد المحاولة.");
            }
            catch { lock (sync) { if (epoch == generation) { deadline = 0; Message = "لم يكتمل التفعيل. سجّل الدخول ثم تحقق من إذن الإدارة."; } } throw; }
        }
        /// <summary>
        /// Asks the server for the licence status of the current token and sets the deadline from
        /// the granted lease; every failure path leaves deadline at 0.
        /// </summary>
        internal async Task Refresh()
        {
            string current; int epoch; double sent;
            lock (sync)
            {
                if (checking || token == null) return;
                // The send time is taken before the request, so a lease is counted from when it
                // was requested. Sent at 100.0 with a 20-second lease, the tool is allowed until
                // 120.0 however slowly the reply comes back.
                checking = true; current = token; epoch = generation; sent = clock();
            }
            try
            {
                Tuple<System.Net.HttpStatusCode, AcademyReply> result = await Send("license/status", null, current, CancellationToken.None);
                lock (sync)
                {
                    // A reply that belongs to a token replaced or cleared during the request is
                    // ignored.
                    if (epoch != generation) return;
                    AcademyReply parsed = result.Item2;
                    // A lease is accepted only with status 200, authorized true, this product name
                    // and 1 to 30 seconds.
                    if (result.Item1 == System.Net.HttpStatusCode.OK && parsed.authorized && parsed.product == "technical-office-autocad" && parsed.lease_seconds > 0 && parsed.lease_seconds <= 30)
                    {
                        deadline = sent + parsed.lease_seconds; Message = "ترخيص AutoCAD فعال من الأكاديمية.";
                    }
                    else { deadline = 0; Message = "الأداة مقفولة: لم تمنح الإدارة ترخيص AutoCAD فعالًا أو انتهت صلاحيته."; if (result.Item1 == System.Net.HttpStatusCode.Unauthorized) token = null; }
                }
            }
            catch { lock (sync) { if (epoch == generation) { deadline = 0; Message = "تعذر التحقق من الموقع. الأداة مقفولة حتى عودة الاتصال والتحقق."; } } }
            finally { lock (sync) checking = false; }
        }
        /// <summary>
        /// Local state is cleared at once; the result is true when there was no token or the server
        /// confirmed revocation, and false on any other reply or error.
        /// </summary>
        internal async Task<bool> Logout()
        {
            string current;
            // The token is cleared before the first await, so a caller that starts Logout and does
            // not await it is already locked.
            lock (sync) { generation++; attempt?.Cancel(); current = token; token = null; deadline = 0; Message = "تم قفل الأداة وتسجيل الخروج محليًا."; }
            if (current == null) return true;
            try { Tuple<System.Net.HttpStatusCode, AcademyReply> result = await Send("auth/logout", new Dictionary<string, object>(), current, CancellationToken.None); return result.Item1 == System.Net.HttpStatusCode.OK && result.Item2.revoked; }
            catch { return false; }
        }
        /// <summary>
        /// Works like Logout but does not contact the server, and it stops any pending sign-in
        /// through the attempt token.
        /// </summary>
        internal void Cancel() { lock(sync){generation++;attempt?.Cancel();token=null;deadline=0;Message="أُلغي الربط؛ الأداة مقفولة.";} }
    }

    /// <summary>
    /// Connects the one shared client to AutoCAD commands, to LISP and to the activation panel, and
    /// raises Changed about once a second.
    /// </summary>
    static class AcademyAccess
    {
        internal static readonly AcademyLicenseClient Client = new AcademyLicenseClient();
        static DispatcherTimer timer;
        static bool started;
        static int ticks;
        internal static event Action Changed;
        /// <summary>
        /// When the tool is locked but the message still shows the active-licence text from
        /// Refresh, the lease ran out without a newer check, so the expiry text is shown.
        /// </summary>
        static string StatusText { get { return Client.Allowed || Client.Message != "ترخيص AutoCAD فعال من الأكاديمية." ? Client.Message : "انتهت مهلة التحقق. الأداة مقفولة حتى تأكيد الترخيص من الموقع."; } }
        /// <summary>
        /// Only the first call has any effect; a saved token is restored before the timer starts.
        /// </summary>
        internal static void Start()
        {
            if (started) return; started = true;
            string saved = AcademyTokenStore.Read(); if (saved != null) Client.Restore(saved);
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each one-second tick raises Changed so the status text tracks lease expiry, and
            // every tenth tick, about ten seconds, requests a new lease.
            timer.Tick += async delegate { if (Changed != null) Changed(); if (++ticks % 10 == 0) await Client.Refresh(); };
            timer.Start(); RefreshNow();
        }
        /// <summary>
        /// Runs the first check at once instead of waiting for the tenth tick.
        /// </summary>
        static async void RefreshNow() { await Client.Refresh(); if (Changed != null) Changed(); }
        /// <summary>
        /// This is for callers that expect an exception; CommandAllowed writes to the editor and
        /// returns false.
        /// </summary>
        internal static void Require() { if (!Client.Allowed) throw new InvalidOperationException("الأداة مقفولة: افتح MOT وسجّل الدخول، ويلزم ترخيص AutoCAD فعال من إدارة الأكاديمية."); }
        /// <summary>
        /// The message goes to the active drawing's command line; with no open document it returns
        /// false without writing anything.
        /// </summary>
        internal static bool CommandAllowed()
        {
            if (Client.Allowed) return true; Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null) doc.Editor.WriteMessage("\nالأداة مقفولة. افتح MOT لتسجيل الدخول والتحقق من ترخيص AutoCAD.");
            return false;
        }
        internal static UIElement Page()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "تفعيل مكتبة المكتب الفني — AutoCAD", FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            TextBlock state = new TextBlock { Text = StatusText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,14,0,14) }; panel.Children.Add(state);
            panel.Children.Add(new TextBlock { Text = "تسجيل الدخول بحساب الأكاديمية لا يمنح صلاحية تلقائية. الإدارة تمنح أو توقف ترخيص AutoCAD من الموقع. يلزم اتصال للتحقق الدوري.", TextWrapping = TextWrapping.Wrap });
            CheckBox remember = new CheckBox { Content = "تذكر تسجيل دخولي على حساب Windows الحالي", Margin = new Thickness(0,12,0,8) }; panel.Children.Add(remember);
            Button login = new Button { Content = "تسجيل الدخول للموقع", Margin = new Thickness(0,8,0,8), Padding = new Thickness(8) }; panel.Children.Add(login);
            // The login handler sets this while it runs so that a second click cannot start
            // another sign-in, and the update handler leaves the text alone meanwhile.
            bool busy = false;
            login.Click += async delegate
            {
                if (busy) return; busy = true; login.IsEnabled = false;
                // Any stored token is cleared before the new sign-in, and the new token is saved
                // only when Remember is ticked and Login returned a token.
                try { AcademyTokenStore.Clear(); string result = await Client.Login(remember.IsChecked == true, delegate(string url, string code) { state.Text = "وافق على كود الربط: " + code; Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }); if (remember.IsChecked == true && result != null) AcademyTokenStore.Save(result); }
                catch (OperationCanceledException) { state.Text = "أُلغي الربط."; }
                catch (System.Exception exception) { MessageBox.Show(exception.Message, "تفعيل الأكاديمية"); }
                finally { busy = false; login.IsEnabled = true; state.Text = StatusText; if (Changed != null) Changed(); }
            };
            Button check = new Button { Content = "التحقق من إذن الإدارة الآن", Margin = new Thickness(0,4,0,8), Padding = new Thickness(8) }; panel.Children.Add(check);
            check.Click += async delegate { await Client.Refresh(); state.Text = StatusText; if (Changed != null) Changed(); };
            Button cancel = new Button { Content = "إلغاء محاولة الربط", Margin = new Thickness(0,4,0,8) }; panel.Children.Add(cancel);
            cancel.Click += delegate { Client.Cancel(); try { AcademyTokenStore.Clear(); } catch (System.Exception e) { MessageBox.Show(e.Message); } state.Text = StatusText; if (Changed != null) Changed(); };
            Button forget = new Button { Content = "تسجيل الخروج وقفل الأداة", Margin = new Thickness(0,4,0,8) }; panel.Children.Add(forget);
            // Logout starts first, so local state is cleared before the file and before the server
            // call completes; the user is told when server revocation could not be confirmed.
            forget.Click += async delegate { var wipe = Client.Logout(); try { AcademyTokenStore.Clear(); } catch (System.Exception e) { MessageBox.Show(e.Message); } bool revoked = await wipe; state.Text = StatusText; if (Changed != null) Changed(); if (!revoked) MessageBox.Show("الأداة مقفولة محليًا، لكن تعذر إبطال الجلسة على الموقع بسبب الاتصال. يمكن للإدارة إيقاف الترخيص."); };
            Action update = delegate { if (!busy) state.Text = StatusText; };
            // Changed is static, so the panel subscribes only while loaded, and Unloaded removes
            // the handler so the event does not keep a closed panel alive.
            panel.Loaded += delegate { Changed += update; };
            panel.Unloaded += delegate { Changed -= update; };
            return panel;
        }
    }

    /// <summary>
    /// Stores the token under the local application-data folder, encrypted with DPAPI for the
    /// current Windows user.
    /// </summary>
    static class AcademyTokenStore
    {
        [StructLayout(LayoutKind.Sequential)] struct Blob { public int Length; public IntPtr Data; }
        /// <summary>
        /// Flag 0x01 tells DPAPI not to show any UI; the output buffer is allocated by the API and
        /// has to be freed with LocalFree.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError = true)] static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr pointer);
        static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValbenoOfficeTools", "academy-token.bin"); } }
        static byte[] Transform(byte[] value, bool protect)
        {
            // The plaintext is copied to unmanaged memory for the call, and finally wipes that
            // copy to zeros before it is freed.
            Blob input = new Blob { Length = value.Length, Data = Marshal.AllocHGlobal(value.Length) }, output = new Blob();
            try { Marshal.Copy(value, 0, input.Data, value.Length); if (!(protect ? CryptProtectData(ref input, "Valbeno AutoCAD", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, out output) : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, out output))) throw new IOException("تعذر الوصول إلى مخزن Windows الآمن."); byte[] result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, result.Length); return result; }
            finally { for (int i = 0; i < input.Length; i++) Marshal.WriteByte(input.Data, i, 0); Marshal.FreeHGlobal(input.Data); if (output.Data != IntPtr.Zero) LocalFree(output.Data); }
        }
        /// <summary>
        /// A missing file, one over 16384 bytes, a decryption failure or a blank result all read as
        /// no token.
        /// </summary>
        internal static string Read() { try { if (!File.Exists(PathName)) return null; byte[] raw = File.ReadAllBytes(PathName); if (raw.Length > 16384) return null; string value = Encoding.UTF8.GetString(Transform(raw, false)); return string.IsNullOrWhiteSpace(value) ? null : value; } catch { return null; } }
        /// <summary>
        /// The encrypted bytes go to a uniquely named temporary file that then replaces or becomes
        /// the store file, so no half-written store file is left; finally deletes the temporary
        /// file if it is still there.
        /// </summary>
        internal static void Save(string token) { Directory.CreateDirectory(Path.GetDirectoryName(PathName)); string temporary = PathName + "." + Guid.NewGuid().ToString("N"); try { File.WriteAllBytes(temporary, Transform(Encoding.UTF8.GetBytes(token ?? ""), true)); if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
        /// <summary>
        /// Clearing writes an encrypted empty string, which Read returns as null.
        /// </summary>
        internal static void Clear() { if (File.Exists(PathName)) Save(""); }
    }

    public sealed class AcademyLispGate
    {
        [LispFunction("MOTLICENSECHECK")]
        public object Check(ResultBuffer args)
        {
            // A LISP caller gets nil while locked and T when a lease is active.
            if (!AcademyAccess.Client.Allowed) return null;
            return true;
        }
    }

    sealed class PlantRecord
    {
        public string Category { get; set; }
        public string Code { get; set; }
        public string Common { get; set; }
        public string Botanical { get; set; }
        public string Height { get; set; }
        public string Spread { get; set; }
        public string TrunkOrDensity { get; set; }
        public string Note { get; set; }
        public string BlockName { get; set; }
        public int Quantity { get; set; }
        public string Layer { get { return LayerFor(Category, Code); } }
        /// <summary>
        /// Palm, Shrub, Ground cover and Turf map to their own prefixes, and any other category,
        /// including null, maps to TREE; Palm with code P01 gives LP_PALM_P01.
        /// </summary>
        internal static string LayerFor(string category, string code) { string prefix = category == "Palm" ? "PALM" : category == "Shrub" ? "SHRUB" : category == "Ground cover" ? "GC" : category == "Turf" ? "TURF" : "TREE"; return "LP_" + prefix + "_" + code; }
    }
}
