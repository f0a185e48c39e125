/*
 * Builds the system rows of the chat feed, runs the in-game update flow, and draws the profile,
 * avatar and pet panels. Incoming shouts become rows pushed to _talkRows; a hot-time shout also
 * updates _s.hot and refreshes the status. CheckVersion validates the server version, locks chat
 * and opens the update sheet. StartUpdateNow then freezes the screen and runs DoUpdate, which
 * downloads each patch zip, hands the newest to the launcher and quits. Freeze, FreezeText and
 * FreezeQuitButton share the single _freeze overlay. OpenProfile clears the cached profile fields
 * before ShowInspect fills them from the server's reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the title-earned shout as a rare row whose four borders take the tier color, so
        /// the frame matches the title tag inside it.
        /// </summary>
        private void TitleShoutRow(Shout sh)
        {
            // 칭호를 따낸 자리.
            var row = new VisualElement();
            row.AddToClassList("shout");
            row.AddToClassList("shout-rare");
            var tc = TierColor(sh.tier);
            row.style.borderTopColor = tc;
            row.style.borderRightColor = tc;
            row.style.borderBottomColor = tc;
            row.style.borderLeftColor = tc;

            var col = new VisualElement();
            col.AddToClassList("shout-col");
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.flexWrap = Wrap.Wrap;
            var who = new Label(sh.name + " 님이 ");
            who.AddToClassList("shout-head");
            head.Add(who);
            head.Add(TitleTag(sh.title, sh.tier, false, true));
            var tail = new Label(" 칭호 획득!");
            tail.AddToClassList("shout-head");
            head.Add(tail);
            col.Add(head);
            // The tier is clamped to 0..5 before indexing TierNames, so an out-of-range tier such
            // as 9 shows the name at index 5 rather than throwing.
            var sub = new Label(TierNames[Mathf.Clamp(sh.tier, 0, 5)] + " 등급 칭호");
            sub.AddToClassList("shout-sub");
            col.Add(sub);
            row.Add(col);
            AddCheer(row, sh, false);
            ItemCardClick(row, sh.item, sh.plus, null, false);
            // Every system row in this file clears _lastTalkSender before pushing, so the next
            // chat line is not treated as continuing an earlier sender's run.
            _lastTalkSender = null;
            Push(_talkRows, row, true);
        }

        private void HotRow(Shout sh)
        {
            // 핫타임 신호. 끝나면 mult 0 이 온다 — 이 0은 "꺼짐"이지 "변동 없음"이 아니다.
            var row = new VisualElement();
            row.AddToClassList("shout");
            // A positive multiplier picks the hot style; zero or below picks the fail style and
            // the "ended" text.
            row.AddToClassList(sh.mult > 0f ? "shout-hot" : "shout-fail");
            var col = new VisualElement();
            col.AddToClassList("shout-col");
            // The "0.#" format drops a trailing zero, so 1.5 shows as ×1.5 and 2.0 shows as ×2.
            var head = new Label(sh.mult > 0f
                ? "[핫타임] 채굴 골드 ×" + sh.mult.ToString("0.#") + "!"
                : "[핫타임] 핫타임이 끝났습니다");
            head.AddToClassList("shout-head");
            col.Add(head);
            if (sh.mult > 0f)
            {
                // The ko-KR culture supplies the Korean AM/PM marker for "tt", so an end time of
                // 15:05 reads as 오후 3:05.
                var sub = new Label(MsgTime(sh.until).ToString("tt h:mm", new CultureInfo("ko-KR"))
                    + " 까지 · 접속 중에만");
                sub.AddToClassList("shout-sub");
                col.Add(sub);
            }
            row.Add(col);
            _lastTalkSender = null;
            Push(_talkRows, row, true);
            // The shout is also written into _s.hot, and a zero multiplier is stored as well, so
            // RefreshStatus sees hot time as switched off rather than unchanged.
            if (_s.hot == null) _s.hot = new HotInfo();
            _s.hot.mult = sh.mult;
            _s.hot.until = sh.until;
            RefreshStatus();
        }

        private void TalkSys(string text)
        {
            var lb = new Label(text);
            lb.AddToClassList("sys");
            _lastTalkSender = null;
            Push(_talkRows, lb, true);
        }

        /// <summary>
        /// Serves as the single entry point of the update flow. It returns early on a blank,
        /// placeholder or malformed version, on a chain containing any null or malformed entry,
        /// when the server already reports 2.0.349, or when an update is already running or shown.
        /// </summary>
        private void CheckVersion(string serverVersion, string[] chain)
        {
            // "0.0.0" 은 답이 오기 전의 빈 칸이지 정당한 버전이 아니다.
            if (string.IsNullOrEmpty(serverVersion) || serverVersion == "0.0.0") return;
            // Accepts only three dot-separated digit groups of at most 4, 4 and 6 digits.
            // "2.0.350" passes, while "v2.0" or "2.0.350-b" return without any effect.
            if (!Regex.IsMatch(serverVersion, @"^\d{1,4}\.\d{1,4}\.\d{1,6}$")) return;
            if (chain != null)
            {
                foreach (var c in chain)
                    if (c == null || !Regex.IsMatch(c, @"^\d{1,4}\.\d{1,4}\.\d{1,6}$")) return;
            }
            if (serverVersion == "2.0.349") return;
            if (_updating) return;                     // 이미 받는 중
            if (!string.IsNullOrEmpty(_updVer)) return; // 이미 화면에 띄웠다

            // Setting _updating and _updVer here makes later calls return at the two guards above,
            // so repeated version messages open the sheet only once.
            _updating  = true;
            _updVer    = serverVersion;
            _updChain  = chain;
            _frozen    = true;
            _chat.Stop();
            LupinStop("업데이트가 나왔어요", "2.0.349 → " + serverVersion, "update");
            ShowUpdateSheet(serverVersion, chain);
        }

        /// <summary>
        /// Puts up one full-screen overlay holding a big and a small message. Any previous overlay
        /// is removed first, so there is never more than one.
        /// </summary>
        private void Freeze(string big, string small, bool quit = false)
        {
            if (_freeze != null) _freeze.RemoveFromHierarchy();     // 앞 판을 걷고 새로 — 층을 쌓지 않는다
            var f = new VisualElement();
            f.AddToClassList("freeze");
            // Clicks are swallowed at the overlay. Pointer-down is checked in the trickle-down
            // phase, so a press on a button or a button's child still goes through, while every
            // other press stops there.
            f.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            f.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target is Button || (e.target as VisualElement)?.GetFirstAncestorOfType<Button>() != null) return;
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            var b = new Label(big);
            b.AddToClassList("freeze-big");
            f.Add(b);
            var s = new Label(small);
            s.AddToClassList("freeze-small");
            f.Add(s);
            _freeze = f;
            _root.Add(f);
            if (quit) FreezeQuitButton();
        }

        // 같은 이유로 멈추는 창이 또 올 때는 층을 쌓지 않고 글만 바꾼다.
        private void FreezeText(string big, string small, bool quit = false)
        {
            if (_freeze == null)
            {
                Freeze(big, small, quit);   // 판이 없을 때만 새로
                return;
            }
            // Relies on Freeze adding the big label first and the small label second. The quit
            // button is a Button rather than a Label, so the query does not pick it up.
            var labels = _freeze.Query<Label>().ToList();
            if (labels.Count > 0) labels[0].text = big;
            if (labels.Count > 1) labels[1].text = small;
            if (quit) FreezeQuitButton();
        }

        private void FreezeQuitButton()
        {
            // Returns if there is no overlay or it already holds a freeze-quit button, so repeated
            // quit requests add at most one button.
            if (_freeze == null || _freeze.Q<Button>(null, "freeze-quit") != null) return;
            var btn = new Button(QuitForReal);
            btn.text = "게임 종료";
            btn.AddToClassList("freeze-quit");
            _freeze.Add(btn);
        }

        /// <summary>
        /// Is run by the sheet's update button. _updStarted makes a second tap do nothing, and an
        /// empty _updVer means CheckVersion never accepted a version.
        /// </summary>
        private void StartUpdateNow()
        {
            if (_updStarted || string.IsNullOrEmpty(_updVer)) return;
            _updStarted = true;
            _frozen     = true;     // 업데이트를 받는 동안 채굴은 멈춘 상태
            _chat.Stop();
            // Copies the version and chain into locals before CloseSheet, so the coroutine gets
            // the values as they were when the button was pressed.
            var ver   = _updVer;
            var chain = _updChain;
            CloseSheet();
            OpenSheet("업데이트 2.0.349 → " + ver, null);
            var hint = new Label("바뀐 파일만 받습니다. 받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            hint.AddToClassList("sheet-note");
            _sheetBody.Add(hint);
            Freeze("새 버전 " + ver + " 으로 업데이트하는 중…", "받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            StartCoroutine(DoUpdate(ver, chain));
        }

        private void ShowUpdateSheet(string serverVersion, string[] chain)
        {
            OpenSheet("업데이트가 감지되었습니다", null);
            var ver = new Label("2.0.349  →  " + serverVersion);
            ver.AddToClassList("sheet-note");
            _sheetBody.Add(ver);
            // 버전 사슬에 이 빌드가 없으면 받을 수 있는 패치가 없다 — 새 설치본을 받게 한다.
            if (chain == null || Array.IndexOf(chain, "2.0.349") < 0)
            {
                var manual = new Label("이 설치본은 너무 오래되어 자동으로 따라갈 수 없습니다. 새 설치본을 받아 다시 풀어주세요.");
                manual.AddToClassList("sheet-note");
                _sheetBody.Add(manual);
                _sheetBody.Add(Row("내려받는 곳 열기", TalleNo.Net.ChatClient.HttpUrl + "/download", "열기",
                    () => Application.OpenURL(TalleNo.Net.ChatClient.HttpUrl + "/download"), true));
                // After 50 ms an existing freeze overlay is sent behind the sheet, so the download
                // row stays clickable.
                _root.schedule.Execute(() => { if (_freeze != null) { _freeze.SendToBack(); _sheet.BringToFront(); } }).ExecuteLater(50);
                return;
            }
            var note = new Label("바뀐 파일만 받습니다. 받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            note.AddToClassList("sheet-note");
            _sheetBody.Add(note);
            var go = new Button(StartUpdateNow);
            go.text = "업데이트";
            go.AddToClassList("upd-go");
            _sheetBody.Add(go);
        }

        /// <summary>
        /// Downloads the patch for every version after this build, writes each as
        /// talleno-&lt;version&gt;.zip in a temp folder, and then starts the launcher. The launcher
        /// gets only the last zip's path, followed by quitting the game.
        /// </summary>
        private IEnumerator DoUpdate(string serverVersion, string[] chain)
        {
            _updating = true;
            OnlyMe("업데이트를 받는 중입니다…");
            // 이 빌드 다음 버전부터 차례로 받는다. 사슬에 없으면 서버 버전 하나만.
            var steps = new List<string>();
            if (chain != null)
            {
                // With chain ["2.0.348","2.0.349","2.0.350","2.0.351"], at is 1, so the steps are
                // 2.0.350 and then 2.0.351. If 2.0.349 is last or missing, the list stays empty
                // and falls back to the server version alone.
                int at = Array.IndexOf(chain, "2.0.349");
                if (at >= 0)
                    for (int i = at + 1; i < chain.Length; i++) steps.Add(chain[i]);
            }
            if (steps.Count == 0) steps.Add(serverVersion);

            string dir = Path.Combine(Path.GetTempPath(), "talleno-update");
            Directory.CreateDirectory(dir);
            var saved = new List<string>();
            foreach (var v in steps)
            {
                using (var req = UnityWebRequest.Get(ChatClient.PatchUrl(v)))
                {
                    yield return req.SendWebRequest();
                    // On any failed download the coroutine waits 15 real seconds, which keeps
                    // running even when timeScale is 0. It then starts a fresh DoUpdate with the
                    // same arguments and ends itself, so the download restarts from the first
                    // step.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        OnlyMe("업데이트를 받지 못했습니다: " + req.error + "\n15초 뒤에 다시 받습니다.");
                        FreezeText("업데이트를 받지 못했습니다", req.error + "\n15초 뒤에 다시 받습니다. 게임을 껐다 켜도 런처가 받습니다.");
                        yield return new WaitForSecondsRealtime(15f);
                        StartCoroutine(DoUpdate(serverVersion, chain));
                        yield break;
                    }
                    string file = Path.Combine(dir, "talleno-" + v + ".zip");
                    File.WriteAllBytes(file, req.downloadHandler.data);
                    saved.Add(file);
                }
            }

            string gameDir = Path.GetDirectoryName(Application.dataPath);
            string launcher = null;
            string parent = Path.GetDirectoryName(gameDir);
            // Candidates are checked in this order: TALLENO.exe one folder above the game folder,
            // TALLENO.exe inside it, then the Korean-named exe in the game folder and in the
            // current directory. The first file that exists wins.
            var candidates = new[]
            {
                parent != null ? Path.Combine(parent, "TALLENO.exe") : null,
                Path.Combine(gameDir, "TALLENO.exe"),
                Path.Combine(gameDir, "광산 채팅방.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "광산 채팅방.exe"),
            };
            foreach (var path in candidates)
            {
                if (path != null && File.Exists(path))
                {
                    launcher = path;
                    break;
                }
            }
            if (launcher == null)
            {
                OnlyMe("런처를 찾지 못했습니다 (" + gameDir + "). 게임을 껐다 켜주세요.");
                FreezeText("런처를 찾지 못했습니다", gameDir + "\n게임 폴더의 'TALLENO.exe' 를 직접 실행하면 업데이트됩니다.");
                yield break;
            }

            // 런처 자신의 새 판이 받아져 있으면 먼저 바꿔 끼운다.
            try
            {
                // A pending launcher.new replaces the launcher. Any old .old is deleted, the
                // current launcher becomes .old, and .new takes its name. Any exception here is
                // caught, and the code carries on with whatever file is at the launcher path.
                string fresh = launcher + ".new";
                if (File.Exists(fresh))
                {
                    string old = launcher + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(launcher, old);
                    File.Move(fresh, launcher);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The launcher runs from its own folder with "-apply-update" and the quoted path
                // of the newest zip. UseShellExecute is false, so the exe is started directly.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher)
                {
                    Arguments = "-apply-update \"" + saved[saved.Count - 1] + "\"",
                    WorkingDirectory = Path.GetDirectoryName(launcher),
                    UseShellExecute = false,
                });
            }
            catch (Exception ex)
            {
                OnlyMe("런처를 실행하지 못했습니다: " + ex.Message);
                FreezeText("런처를 실행하지 못했습니다", ex.Message + "\n게임 폴더의 'TALLENO.exe' 를 직접 실행하면 업데이트됩니다.");
                yield break;
            }
            // Waits one frame after starting the launcher and before quitting.
            yield return null;
            QuitForReal();
        }

        // 서버 점검 — 아무 화면도 없이 멈춰 있으면 버그인 줄 안다.
        private void ShowMaintenance(string reason)
        {
            // Backoff(60) is sent on every maintenance notice. _inMaintenance only keeps the stop
            // screen and message from repeating.
            _chat.Backoff(60);
            if (_inMaintenance) return;
            _inMaintenance = true;
            LupinStop("서버 점검 중이에요", string.IsNullOrEmpty(reason) ? "끝나면 저절로 다시 들어가요" : reason, "maint");
            OnlyMe("서버 점검 중입니다." + (string.IsNullOrEmpty(reason) ? "" : "\n" + reason)
                + "\n채굴은 계속됩니다. 점검이 끝나면 채팅이 다시 열립니다.");
        }

        /// <summary>
        /// Expects a line starting with the command prefix. Substring(1) drops that prefix, and the
        /// split keeps at most two parts, so "/뮤트 abc def" gives cmd "뮤트" and arg "abc def".
        /// </summary>
        private void RunCommand(string line)
        {
            var parts = line.Substring(1).Split(new[] { ' ' }, 2);
            string cmd = parts[0].Trim();
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (cmd)
            {
                case "도움말":
                case "?":
                    OnlyMe("쓸 수 있는 명령\n/공지 <문구> — 모두에게 알림\n/신고목록 — 최근 신고 20건\n/뮤트 <유저명> — 10분 동안 말 막기\n/추방 <유저명> — 60분 동안 못 들어오게\n/운영자 <비밀번호> — 운영자로 등록\n명령과 그 답은 친 사람에게만 보입니다.\n베타 3.0.0");
                    return;
                case "운영자":
                    if (arg.Length == 0)
                    {
                        OnlyMe("비밀번호를 같이 적어주세요. /운영자 <비밀번호>");
                        return;
                    }
                    _chat.Admin("운영자", arg);
                    // 비밀번호는 화면에 남기지 않는다.
                    OnlyMe("/운영자 " + new string('*', Mathf.Min(arg.Length, 12)));
                    return;
                case "공지":
                case "신고목록":
                case "뮤트":
                case "추방":
                    // Only 신고목록 may be sent without an argument; the other admin commands need
                    // one. Once checked, the command is forwarded and the typed line is echoed
                    // back to the sender only.
                    if (cmd != "신고목록" && arg.Length == 0)
                    {
                        OnlyMe("무엇을/누구를 적어주세요. /" + cmd + " <값>");
                        return;
                    }
                    _chat.Admin(cmd, arg);
                    OnlyMe(line);
                    return;
                default:
                    OnlyMe("모르는 명령입니다. /도움말 을 쳐보세요.");
                    return;
            }
        }

        /// <summary>
        /// Appends a system row with the extra sys-only class, used for command replies and update
        /// or maintenance notices that only this client shows.
        /// </summary>
        private void OnlyMe(string text)
        {
            var lb = new Label(text);
            lb.AddToClassList("sys");
            lb.AddToClassList("sys-only");
            _lastTalkSender = null;
            Push(_talkRows, lb, true);
        }

        private void OpenProfile(string name)
        {
            // Resets every cached profile field and draws the sheet with no equipment before
            // asking the server. This keeps a previous person's data from showing while the reply
            // is pending.
            if (string.IsNullOrEmpty(name)) return;
            _profileAvatar = 0;
            _profileTitle  = null;
            _profileTier   = 0;
            _profileStats  = null;
            // _profileOnline uses 0 for not yet known, 1 for online and 2 for offline, as
            // ShowInspect sets it.
            _profileOnline = 0;
            _profilePets   = null;
            DrawProfile(name, null);
            _chat.Inspect(name);
        }

        private void ShowInspect(string name, EquipSlotEntry[] worn, int avatar = 0, string title = null, int tt = 0,
            InspectStats stats = null, bool online = false, InspectPet[] pets = null)
        {
            // 그새 다른 창으로 넘어갔거나 다른 사람의 답이면 버린다.
            if (string.IsNullOrEmpty(name) || _sheetTitleText != "프로필" || _profileName != name) return;
            _profileAvatar = avatar;
            _profileTitle  = title;
            _profileTier   = tt;
            _profileStats  = stats;
            _profileOnline = online ? 1 : 2;
            _profilePets   = pets;
            DrawProfile(name, worn);
        }

        /// <summary>
        /// Builds the avatar picker: basic ids 1 through 9, then the special avatars listed in
        /// _s.avatarOwned, then the sponsor avatars.
        /// </summary>
        private void OpenAvatarPop()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var title = new Label("프로필 사진");
            title.AddToClassList("item-name");
            pop.Add(title);
            bool sponsor = SponsorNow;

            var basic = new VisualElement();
            basic.AddToClassList("avatar-grid");
            for (int id = 1; id < 10; id++)
                basic.Add(AvatarCell(pop, id, false));
            pop.Add(basic);

            var special = new List<int>();
            // A special id appears only if _s.avatarOwned contains it. With no owned specials the
            // whole section and its heading are skipped.
            if (_s.avatarOwned != null)
            {
                foreach (int id in AvatarFx.Special)
                    if (Array.IndexOf(_s.avatarOwned, id) >= 0) special.Add(id);
            }
            if (special.Count > 0)
            {
                AvatarSection(pop, "스페셜");
                var sg = new VisualElement();
                sg.AddToClassList("avatar-grid");
                sg.AddToClassList("avatar-grid-4");
                foreach (int id in special)
                    sg.Add(AvatarCell(pop, id, false));
                pop.Add(sg);
            }

            AvatarSection(pop, "후원자 전용");
            var spg = new VisualElement();
            spg.AddToClassList("avatar-grid");
            spg.AddToClassList("avatar-grid-4");
            // Sponsor avatars are always listed, and AvatarCell receives !sponsor as its third
            // argument for each of them.
            foreach (int id in AvatarFx.Sponsor)
                spg.Add(AvatarCell(pop, id, !sponsor));
            pop.Add(spg);

            var note = new Label(sponsor
                ? "후원자 전용 프로필 · " + MsgTime(_s.sponsorUntil).ToString("M/d") + " 까지"
                : "후원자 전용 프로필이에요");
            note.AddToClassList("avatar-sp-note");
            pop.Add(note);

            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            btns.style.marginTop = 6f;
            var close = PopButton("닫기", ClosePop);
            close.AddToClassList("confirm-no");
            btns.Add(close);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Builds the pet section. The first pet flagged rep gets a large card, and the other pets
        /// whose effect value is above 0 get small tiles. With header false, the title row is
        /// hidden and the top margin removed.
        /// </summary>
        private VisualElement PetStrip(
            List<(string pic, string name, int rar, int lv, string kind, string unit, float val, bool rep, string uid)> pets,
            Action<string> onTapPet, string title = "펫", bool header = true)
        {
            var sec = new VisualElement();
            sec.AddToClassList("pet-sec");
            if (!header) sec.style.marginTop = 0f;

            var top = new VisualElement();
            top.style.flexDirection = FlexDirection.Row;
            top.style.alignItems = Align.Center;
            if (!header) top.style.display = DisplayStyle.None;
            var t = new Label(title);
            t.AddToClassList("inv2-sec-t");
            top.Add(t);
            var grow = new VisualElement();
            grow.style.flexGrow = 1f;
            top.Add(grow);
            // Counts pets with an active effect. For three pets with values 2, 0 and 1.5, on is 2.
            // When the title already reads 보유 효과, only "2종" is shown, so the phrase is not
            // repeated.
            int on = pets.FindAll(x => x.val > 0f).Count;
            var cnt = new Label(title == "보유 효과" ? on + "종" : "보유 효과 " + on + "종");
            cnt.AddToClassList("pet-strip-cnt");
            top.Add(cnt);
            sec.Add(top);

            var card = new VisualElement();
            card.AddToClassList("pet-card");

            // 대표 펫은 큰 칸으로.
            int repAt = pets.FindIndex(x => x.rep);
            if (repAt >= 0)
            {
                var k = pets[repAt];
                Color rc = Rarities.Color(PetRar(k.rar));
                var rep = new VisualElement();
                rep.AddToClassList("pet-card-rep");
                var ring = new VisualElement();
                ring.AddToClassList("pet-card-ring");
                ring.style.borderTopColor = rc;
                ring.style.borderRightColor = rc;
                ring.style.borderBottomColor = rc;
                ring.style.borderLeftColor = rc;
                var pic = PetPic(k.pic, k.rar, 38f, false);
                pic.pickingMode = PickingMode.Ignore;
                ring.Add(pic);
                rep.Add(ring);

                var info = new VisualElement();
                info.style.marginLeft = 10f;
                info.style.flexShrink = 1f;
                info.style.flexGrow = 1f;
                var line = new VisualElement();
                line.style.flexDirection = FlexDirection.Row;
                line.style.alignItems = Align.Center;
                var nm = new Label(k.name);
                nm.AddToClassList("pet-card-name");
                NameColor(nm, PetRar(k.rar));
                line.Add(nm);
                var chip = new Label("대표");
                chip.AddToClassList("pet-card-chip");
                RarityBg(chip, PetRar(k.rar));
                line.Add(chip);
                info.Add(line);
                // The rarity is clamped to 0..7 for PetRarNames. The representative card is shown
                // even with no effect, and then it reads 꺼짐 instead of the green bonus. A value of
                // 2.5 with unit % reads +2.5% inside rich-text color and bold tags.
                var sub = new Label(PetRarNames[Mathf.Clamp(k.rar, 0, 7)] + " · Lv." + k.lv + " · " + k.kind
                    + (k.val > 0f ? " <color=#1f8a4c><b>+" + k.val.ToString("0.#") + k.unit + "</b></color>" : " 꺼짐"));
                sub.AddToClassList("pet-card-sub");
                info.Add(sub);
                rep.Add(info);

                if (onTapPet != null)
                {
                    // The uid is copied into a local before the lambda, so each card's click
                    // reports its own pet.
                    string uid = k.uid;
                    rep.RegisterCallback<ClickEvent>(e =>
                    {
                        e.StopPropagation();
                        onTapPet(uid);
                    });
                    rep.AddToClassList("pet-card-tap");
                }
                card.Add(rep);
            }

            // 나머지 중 효과가 켜진 펫만 작은 칸으로.
            var grid = new VisualElement();
            grid.AddToClassList("pet-card-grid");
            foreach (var z in pets)
            {
                // Skips the representative pet, which already has the large card, and every pet
                // whose value is 0 or below.
                if (z.rep || z.val <= 0f) continue;
                var it = new VisualElement();
                it.AddToClassList("pet-card-it");
                var pic = PetPic(z.pic, z.rar, 20f, false);
                pic.pickingMode = PickingMode.Ignore;
                pic.style.flexShrink = 0f;
                it.Add(pic);
                var kl = new Label(z.kind);
                kl.AddToClassList("pet-card-k");
                it.Add(kl);
                var vl = new Label("+" + z.val.ToString("0.#") + z.unit);
                vl.AddToClassList("pet-card-v");
                it.Add(vl);
                _tip.Attach(it, z.name + " — " + z.kind + " +" + z.val.ToString("0.#") + z.unit);
                if (onTapPet != null)
                {
                    string uid = z.uid;
                    it.RegisterCallback<ClickEvent>(e =>
                    {
                        e.StopPropagation();
                        onTapPet(uid);
                    });
                    it.AddToClassList("pet-card-tap");
                }
                grid.Add(it);
            }
            // The grid is attached only when it holds at least one tile, so a strip with only a
            // representative pet, or none, adds no empty grid.
            if (grid.childCount > 0) card.Add(grid);
            sec.Add(card);
            return sec;
        }
    }
}
