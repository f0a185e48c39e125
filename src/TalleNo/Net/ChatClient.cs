/*
 * Keeps one WebSocket link to the game server, sending each request as a single JSON text message
 * and queuing each received text message for the main thread. Login or LoginWithToken stores a
 * login message and calls Begin, and NetTick, run every frame, notices a dead link and schedules a
 * retry whose delay doubles up to 30 seconds. When that retry is due, NetTick builds a new Link
 * that posts the login message before its socket task starts. Link runs connect, send and receive
 * on background tasks and shares the _inbox queue with ChatClient. Poll parses queued text into
 * Packet and updates login state on hi and loginfail. Request methods build messages with Msg and
 * hand them to Req, which drops them when there is no live link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TalleNo.Net
{
    /// <summary>
    /// 게임 서버와의 연결. 웹소켓 하나에 JSON 객체 하나가 글 한 통이다.
    /// 받고 보내는 일은 뒤쪽 작업이 하고, 받은 글은 줄에 쌓였다가 Poll로 메인 스레드에 넘어간다.
    /// 뜻밖에 끊기면 잠깐 쉬었다가 스스로 다시 붙고 토큰으로 다시 들어간다.
    /// </summary>
    public class ChatClient
    {
        /// <summary>
        /// NetTick moves between 끊김, 붙는중 and 붙음 from the link's flags, and only OnHi sets 로그인됨,
        /// which NetTick then keeps while the link stays open.
        /// </summary>
        public enum State { 끊김, 붙는중, 붙음, 로그인됨 }

        /// <summary>서버 주소 (http://host:port). 환경 변수 CHAT_SERVER, 없으면 내 컴퓨터의 7770.</summary>
        public static string HttpUrl
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("CHAT_SERVER");
                if (string.IsNullOrWhiteSpace(s)) s = "http://127.0.0.1:7770";
                return s.Trim().TrimEnd('/');
            }
        }

        /// <summary>버전 v의 패치 묶음(zip)을 받는 곳.</summary>
        public static string PatchUrl(string v) => HttpUrl + "/patch/talleno-" + v + ".zip";

        /// <summary>테스트 서버에 붙었나 — 환경 변수 CHAT_TEST_SERVER=1 (표시만 바뀐다).</summary>
        public static bool IsTestServer => Environment.GetEnvironmentVariable("CHAT_TEST_SERVER") == "1";

        /// <summary>저장된 토큰 대신 쓸 토큰 — 환경 변수 CHAT_TEST_TOKEN. 없으면 빈 문자열.</summary>
        public static string TestToken => Environment.GetEnvironmentVariable("CHAT_TEST_TOKEN") ?? "";

        static Uri SocketUri()
        {
            var b = new UriBuilder(HttpUrl);
            b.Scheme = b.Scheme == "https" ? "wss" : "ws";
            b.Path = "/ws";
            return b.Uri;
        }

        public State Now { get; private set; } = State.끊김;
        /// <summary>
        /// This class only sets it to true, in OnHi after a reconnect; clearing it is left to
        /// callers through the public setter.
        /// </summary>
        public bool JustReconnected { get; set; }
        public string MyUid { get; private set; }
        public string MyName { get; private set; }
        /// <summary>닉네임을 정했나 (hi의 nickSet, 이름을 바꾸면 참).</summary>
        public bool NickSet { get; private set; }

        /// <summary>
        /// The queue is shared with every Link: the background receive loop and NetTick's synthetic
        /// netdown and loginfail messages enqueue here, and Poll dequeues on the main thread.
        /// </summary>
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        /// <summary>
        /// A monotonic clock in seconds drives the retry and hold times, so it does not depend on
        /// frame time or wall-clock changes.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        Link _link;
        bool _want;            // 붙어 있어야 하나 (로그인부터 로그아웃·Stop까지)
        string _loginMsg;      // 처음 붙을 때 보낼 로그인 글
        bool _loginByHand;     // 이름·비밀번호 로그인 — 서버에 못 붙으면 로그인 칸에 알린다
        string _token;
        bool _wasIn;           // 한 번이라도 들어갔다 — 다시 붙으면 토큰으로 들어간다
        bool _reconnecting;
        /// <summary>
        /// _nextTry is the earliest next connect attempt after a failure, and _holdUntil is the
        /// earliest allowed by Backoff. Both must have passed before NetTick connects.
        /// </summary>
        double _nextTry, _holdUntil;
        /// <summary>
        /// The retry delay in seconds runs 1, 2, 4, 8, 16 and then stays at 30 across consecutive
        /// failures. Begin and OnHi reset it to 1.
        /// </summary>
        double _retry = 1;

        double Secs => _clock.Elapsed.TotalSeconds;

        // ───────── 연결 ─────────

        public void Login(string name, string password, string join)
        {
            _loginByHand = true;
            // Null arguments become empty strings, so the login message always carries name, pw
            // and join as strings.
            Begin(Msg("login", "name", name ?? "", "pw", password ?? "", "join", join ?? ""));
        }

        public void LoginWithToken(string token)
        {
            _loginByHand = false;
            Begin(Msg("login", "token", token ?? ""));
        }

        void Begin(string loginMsg)
        {
            _loginMsg = loginMsg;
            _want = true;
            _reconnecting = false;
            _retry = 1;
            // If a live, open link exists, the new login goes over it and no reconnect happens.
            if (_link != null && _link.Open && !_link.Dead)
            {
                // 이미 붙어 있으면 그 줄로 로그인만 다시 보낸다
                _link.Post(loginMsg);
                return;
            }
            // Any half-open or dead link is aborted. Zeroing both timers drops any earlier
            // Backoff, so the NetTick call below connects at once.
            Drop(_link);
            _link = null;
            _holdUntil = 0;
            _nextTry = 0;
            NetTick();
        }

        public void Logout()
        {
            if (_link != null)
            {
                // Logout is queued before the close marker, so SendLoop sends it first. Muting
                // stops later server messages from reaching the inbox.
                _link.Post(Msg("logout"));
                _link.CloseSoon();
                _link.Muted = true;
                // Dropping the reference means NetTick never sees this link die, so no netdown or
                // reconnect follows.
                _link = null;
            }
            // The token and _wasIn are cleared too, so the next login starts with the given
            // credentials and not with a stored token.
            Forget();
        }

        /// <summary>연결을 닫고 다시 붙지 않는다 (종료·업데이트).</summary>
        public void Stop()
        {
            // Unlike Logout, this sends nothing and aborts at once. It keeps the token, MyUid and
            // _wasIn.
            Drop(_link);
            _link = null;
            _want = false;
            Now = State.끊김;
        }

        /// <summary>s초 동안 다시 붙지 않는다.</summary>
        public void Backoff(float seconds)
        {
            // This only delays new connection attempts and does not touch a current link. The next
            // Begin clears it.
            _holdUntil = Secs + seconds;
        }

        void Forget()
        {
            _want = false;
            _wasIn = false;
            _reconnecting = false;
            _token = null;
            _loginMsg = null;
            MyUid = null;
            MyName = null;
            NickSet = false;
            Now = State.끊김;
        }

        static void Drop(Link l)
        {
            if (l == null) return;
            // Muting before Abort keeps any message that finishes during teardown out of the
            // inbox.
            l.Muted = true;
            l.Abort();
        }

        /// <summary>매 프레임: 끊김을 알아채고, 때가 되면 다시 붙는다.</summary>
        public void NetTick()
        {
            if (_link != null && _link.Dead)
            {
                // Open is set only after ConnectAsync succeeds. True here means an established
                // connection was lost, and false means the connect itself failed.
                bool wasOpen = _link.Open;
                _link = null;
                if (wasOpen)
                {
                    // A synthetic netdown message goes to the inbox, and _reconnecting is set only
                    // if a login had succeeded, so the next hi marks JustReconnected.
                    _inbox.Enqueue("{\"t\":\"netdown\"}");
                    _reconnecting = _wasIn;
                }
                else if (_loginByHand && !_wasIn && _want)
                {
                    // 처음 로그인에서 서버에 못 붙었다 — 비밀번호로 계속 두드리지 않고 알린다
                    _want = false;
                    // This applies only to a name-and-password login that never got in. A token
                    // login or a lost session keeps retrying.
                    _inbox.Enqueue(Msg("loginfail", "field", "server", "text", "서버에 연결하지 못했습니다. 잠시 뒤 다시 해 보세요."));
                }
                // Both kinds of failure schedule a retry. For example, three failures in a row
                // wait 1, 2 and 4 seconds and leave _retry at 8.
                _nextTry = Secs + _retry;
                _retry = Math.Min(_retry * 2, 30);
            }
            if (_link == null && _want && Secs >= _nextTry && Secs >= _holdUntil)
            {
                // 한 번 들어갔던 뒤라면 받은 토큰으로 다시 들어간다
                string hello = _wasIn && !string.IsNullOrEmpty(_token) ? Msg("login", "token", _token) : _loginMsg;
                _link = new Link(_inbox);
                // The login is posted before Start, so it sits first in the send queue and goes
                // out before any Req posted while the link is connecting.
                if (hello != null) _link.Post(hello);
                _link.Start(SocketUri());
            }
            // With no link, the state is 붙는중 if a connection is wanted and 끊김 otherwise. A link
            // that is not yet open counts as 붙는중.
            if (_link == null) Now = _want ? State.붙는중 : State.끊김;
            else if (!_link.Open) Now = State.붙는중;
            else if (Now != State.로그인됨) Now = State.붙음;
        }

        /// <summary>받은 글 하나를 꺼낸다. 없으면 false.</summary>
        public bool Poll(out Packet p)
        {
            // Unreadable or null messages are skipped, and the loop returns the first packet that
            // parses.
            while (_inbox.TryDequeue(out string text))
            {
                try
                {
                    // JsonUtility fills only Packet's declared fields. raw keeps the full text for
                    // keys it cannot read.
                    p = JsonUtility.FromJson<Packet>(text);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[TalleNo] 받은 글을 읽지 못했습니다: " + e.Message);
                    continue;
                }
                if (p == null) continue;
                p.raw = text;
                // hi and loginfail update client state here, but the packet is still returned to
                // the caller.
                if (p.t == "hi") OnHi(p);
                else if (p.t == "loginfail") _want = false;   // 틀린 이름·비밀번호·토큰으로 다시 두드리지 않는다
                return true;
            }
            p = null;
            return false;
        }

        void OnHi(Packet p)
        {
            MyUid = p.uid;
            MyName = p.name;
            if (!string.IsNullOrEmpty(p.token)) _token = p.token;
            // nickSet is read from raw and counts only if it is the JSON literal true. A missing
            // key, any other value or unparseable text gives false.
            NickSet = ReadBool(p.raw, "nickSet");
            Now = State.로그인됨;
            // A successful login resets the retry delay, so a later drop waits 1 second again.
            _retry = 1;
            if (_reconnecting) JustReconnected = true;
            _reconnecting = false;
            _wasIn = true;
        }

        static bool ReadBool(string json, string key)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                    return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { return false; }
        }

        public void SetMyName(string name)
        {
            MyName = name;
            NickSet = true;
        }

        // ───────── 보내기 ─────────

        static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
            { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>{"t":t, k1:v1, k2:v2, ...} 한 통. 값이 JsonNode면 그대로 끼운다.</summary>
        static string Msg(string t, params object[] kv)
        {
            var o = new JsonObject { ["t"] = t };
            // Arguments are read as key/value pairs, and an odd trailing key is ignored. For
            // example, Msg("say","text","hi","at",3) gives {"t":"say","text":"hi","at":3}.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                o[(string)kv[i]] = kv[i + 1] is JsonNode n ? n : JsonSerializer.SerializeToNode(kv[i + 1]);
            return o.ToJsonString(JsonOpts);
        }

        // 붙는 중이면 로그인 뒤에 가도록 그 줄에 넣는다. 줄이 없으면 버린다.
        void Req(string t, params object[] kv)
        {
            // Requests made while there is no link or it is dead are lost. On a link still
            // connecting, they queue behind the login message.
            if (_link == null || _link.Dead) return;
            _link.Post(Msg(t, kv));
        }

        /// <summary>채팅 명령 한 줄 ("!로또 구매 ..." 같은 것).</summary>
        public void Send(string line) => Req("cmd", "text", line);

        public void Say(string text) => Req("say", "text", text);
        public void SayWith(string text, int at, int slot) => Req("say", "text", text, "at", at, "slot", slot);
        public void Tick() => Req("tick");
        public void SetChannel(int ch) => Req("channel", "ch", ch);
        public void Notes() => Req("notes");
        public void Cheer(string id) => Req("cheer", "id", id);
        public void Peek(string rid, string owner, string id, int slot, string lot, string name)
            => Req("peek", "rid", rid, "owner", owner, "id", id, "slot", slot, "lot", lot, "name", name);
        public void Inquiry(string kind, string text) => Req("inquiry", "kind", kind, "text", text);
        public void Admin(string cmd, string arg) => Req("admin", "cmd", cmd, "arg", arg);

        // 다른 사람
        public void Inspect(string name) => Req("inspect", "name", name);
        public void Block(string name) => Req("block", "name", name);
        public void Unblock(string name) => Req("unblock", "name", name);
        public void Report(string name, string why) => Req("report", "name", name, "why", why);

        // 프로필
        public void Rename(string name) => Req("rename", "name", name);
        public void SetAvatar(int avatar) => Req("avatar", "avatar", avatar);
        public void SetTitle(string id) => Req("title", "id", id);
        public void TitleClaim(string id) => Req("titleclaim", "id", id);
        public void Attend() => Req("attend");
        public void QuestClaim(string id) => Req("questclaim", "id", id);
        public void Rank(string by) => Req("rank", "by", by);
        public void Tutorial() => Req("tutorial");

        // 가방 (at = 가방 칸, slot = 장비 칸)
        public void Equip(int at) => Req("equip", "at", at);
        public void Unequip(int slot) => Req("unequip", "slot", slot);
        public void Lock(int at, bool on) => Req("lock", "at", at, "on", on);
        /// <summary>
        /// at defaults to -1 and is always sent.
        /// </summary>
        public void Sell(string id, int n, int at = -1) => Req("sell", "id", id, "n", n, "at", at);
        /// <summary>
        /// The sequence is copied into a List so it serializes as a JSON array.
        /// </summary>
        public void SellBulk(IEnumerable<string> items) => Req("sellbulk", "items", new List<string>(items));
        public void SellOres(string[] ids) => Req("sellores", "ids", ids);
        public void SellEquipBelow(int max) => Req("sellequipbelow", "max", max);
        public void HotUse(string mode) => Req("hotuse", "mode", mode);

        // 감정·대장간
        public void Appraise(int at, string id = null) => Req("appraise", "at", at, "id", id);
        public void AppraiseAll() => Req("appraiseall");
        public void Reroll(int at, int slot) => Req("reroll", "at", at, "slot", slot);
        public void ResetOption(int at, int slot, int opt) => Req("resetoption", "at", at, "slot", slot, "opt", opt);
        public void ResetEnhance(int at, int slot) => Req("resetenhance", "at", at, "slot", slot);
        public void Enhance(int slot, string mode, int times, int scrolls, bool guard) => Req("enhance", "slot", slot, "mode", mode, "times", times, "scrolls", scrolls, "guard", guard);
        public void Refine(int at, int slot) => Req("refine", "at", at, "slot", slot);
        public void Ascend(int at) => Req("ascend", "at", at);
        public void LegendUp(int at) => Req("legendup", "at", at);
        public void Taecho(int at) => Req("taecho", "at", at);
        public void Recomb(int[] ats) => Req("recomb", "ats", ats);
        public void FuseEquip(int[] ats) => Req("fuseequip", "ats", ats);
        public void FuseEquipAll() => Req("fuseequipall");
        public void Fuse(string id, int n) => Req("fuse", "id", id, "n", n);

        // 상점
        public void Buy(string id, int n) => Req("buy", "id", id, "n", n);
        public void Swap(string id, int n, bool shop) => Req("swap", "id", id, "n", n, "shop", shop);
        public void BuyVia(string id, int n, int via) => Req("buyvia", "id", id, "n", n, "via", via);
        public void BuyBack(string k) => Req("buyback", "k", k);
        public void Craft() => Req("craft");
        public void ChestCraft(string id, int n) => Req("chestcraft", "id", id, "n", n);

        // 상자
        public void OpenChest(int n, string id) => Req("openchest", "id", id, "n", n);
        public void GoldChest(string mode) => Req("goldchest", "mode", mode);
        public void Pick3(int pick) => Req("pick3", "pick", pick);

        // 거래소
        public void MkView() => Req("mkview");
        public void MkHist() => Req("mkhist");
        public void MkPost(int at, int n, long price) => Req("mkpost", "at", at, "n", n, "price", price);
        public void MkBuy(string id) => Req("mkbuy", "id", id);
        public void MkCancel(string id) => Req("mkcancel", "id", id);

        // 펫 (uid = 펫 UID)
        public void Hatch(string id) => Req("hatch", "id", id);
        /// <summary>
        /// food must be JSON text, because it is parsed and embedded as a nested value.
        /// JsonNode.Parse throws on anything else, before the request is queued.
        /// </summary>
        public void PetFeed(string uid, string food) => Req("petfeed", "uid", uid, "food", JsonNode.Parse(food));
        public void PetFuse(string[] uids) => Req("petfuse", "uids", uids);
        public void PetEquip(string uid) => Req("petequip", "uid", uid);
        public void PetFree(string uid) => Req("petfree", "uid", uid);

        // 파견·광주리
        public void Dispatch(string place, int min, string pet) => Req("dispatch", "place", place, "min", min, "pet", pet);
        public void DispCancel(string id) => Req("dispcancel", "id", id);
        public void Carts() => Req("carts");
        public void CartCollect() => Req("cartcollect");
        public void CartBlock() => Req("cartblock");
        public void Rob(string name) => Req("rob", "name", name);
        public void Fuel(string id, int n) => Req("fuel", "id", id, "n", n);

        // 로또
        public void Lotto() => Req("lotto");
        public void LottoBuy(int[] pick) => Req("lottobuy", "pick", pick);
        public void LottoRace() => Req("lottorace");

        // 던전·레이드
        public void Dungeon(string id) => Req("dungeon", "id", id);
        public void RaidView() => Req("raidview");
        public void Raid() => Req("raid");

        // 길드
        public void GList(string q) => Req("glist", "q", q);
        public void GJoin(string id) => Req("gjoin", "id", id);
        public void GCancel(string id) => Req("gcancel", "id", id);
        public void GCreate(string name, string mode, string emblem) => Req("gcreate", "name", name, "mode", mode, "emblem", emblem);
        public void GSet(string name, string mode, string emblem) => Req("gset", "name", name, "mode", mode, "emblem", emblem);
        public void GLeave() => Req("gleave");
        public void GRole(string name, string role) => Req("grole", "name", name, "role", role);
        public void GKick(string name) => Req("gkick", "name", name);
        public void GAccept(string name) => Req("gaccept", "name", name);
        public void GReject(string name) => Req("greject", "name", name);
        public void GSay(string text) => Req("gsay", "text", text);
        public void GRaid() => Req("graid");
        public void GRaidHit() => Req("graidhit");

        // ───────── 소켓 하나 ─────────

        sealed class Link
        {
            /// <summary>
            /// A Link is used once: each reconnect makes a new one with a fresh socket and
            /// cancellation source.
            /// </summary>
            readonly ClientWebSocket _ws = new ClientWebSocket();
            readonly CancellationTokenSource _cts = new CancellationTokenSource();
            readonly ConcurrentQueue<string> _out = new ConcurrentQueue<string>();
            readonly SemaphoreSlim _outSig = new SemaphoreSlim(0);
            readonly ConcurrentQueue<string> _inbox;
            /// <summary>
            /// These flags are volatile because background tasks write them and the main thread
            /// reads them in NetTick.
            /// </summary>
            public volatile bool Open, Dead, Muted;
            /// <summary>
            /// This marker is queued like a message, and SendLoop treats it as the order to close.
            /// </summary>
            const string CloseMark = "\u0000close";

            public Link(ConcurrentQueue<string> inbox) { _inbox = inbox; }

            public void Start(Uri uri) => Task.Run(() => Run(uri));

            public void Post(string text)
            {
                _out.Enqueue(text);
                // Each Post releases one semaphore count, so SendLoop wakes once for each queued
                // message.
                _outSig.Release();
            }

            /// <summary>쌓인 글을 다 보낸 뒤 닫는다 (늦어도 3초 안에).</summary>
            public void CloseSoon()
            {
                Post(CloseMark);
                // After 3 seconds every pending wait and socket call is cancelled, which bounds
                // how long a closing link can linger.
                try { _cts.CancelAfter(3000); } catch (ObjectDisposedException) { }
            }

            public void Abort()
            {
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
                // Exceptions are swallowed because Abort can run several times, from Drop, from
                // SendLoop's catch and from Run's finally.
                try { _ws.Abort(); } catch { }
            }

            async Task Run(Uri uri)
            {
                try
                {
                    await _ws.ConnectAsync(uri, _cts.Token).ConfigureAwait(false);
                    Open = true;
                    // The send loop runs unawaited, and Run lasts as long as the receive loop.
                    _ = SendLoop();
                    await ReceiveLoop().ConfigureAwait(false);
                }
                catch (Exception) { }
                finally
                {
                    // Dead is set on every exit, whether the server closed, an error occurred or
                    // the link was cancelled. The Abort also ends SendLoop's wait.
                    Dead = true;
                    Abort();
                }
            }

            async Task SendLoop()
            {
                try
                {
                    while (true)
                    {
                        await _outSig.WaitAsync(_cts.Token).ConfigureAwait(false);
                        if (!_out.TryDequeue(out string text)) continue;
                        if (text == CloseMark)
                        {
                            // Only the outgoing side is closed. The receive loop ends when the
                            // server's close frame arrives, and then Run marks the link dead.
                            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", _cts.Token).ConfigureAwait(false);
                            return;
                        }
                        var bytes = Encoding.UTF8.GetBytes(text);
                        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    Abort();
                }
            }

            async Task ReceiveLoop()
            {
                // Each read fills at most 16 KB, so a 40 KB message takes at least three reads
                // that accumulate in acc.
                var buf = new byte[16 * 1024];
                var acc = new MemoryStream();
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    acc.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    // Binary messages are discarded. Text is enqueued only when the whole message
                    // is in and the link is not muted.
                    if (r.MessageType == WebSocketMessageType.Text && !Muted)
                        _inbox.Enqueue(Encoding.UTF8.GetString(acc.GetBuffer(), 0, (int)acc.Length));
                    // The stream is reset, not replaced, so its buffer is reused for the next
                    // message.
                    acc.SetLength(0);
                }
            }
        }
    }
}
