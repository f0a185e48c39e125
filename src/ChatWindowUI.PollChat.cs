/*
 * Drains queued chat packets and routes each one by its type tag, either acting on it inline or
 * handing its raw JSON to a dedicated handler. A login packet goes through OnLoggedIn. That method
 * saves credentials and draws the message history right away if the item table is ready. Otherwise
 * it stashes the history in the _pendingLog, _pendingUid and _pendingWelcome fields, and OnProg
 * draws it once a progress packet installs the table. OnProg parses progress JSON, carries over
 * market and cart data the server left out, replaces the shared state _s, schedules the first-load
 * dialogs, and reopens the view that was showing. The fuse result methods turn server results into
 * a log line and, unless _fuseQuiet is set, a toast.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Loops until Poll reports an empty queue, so one call handles every packet queued so far.
        /// Type tags not listed in the switch are dropped without any effect.
        /// </summary>
        void PollChat()
        {
            while (_chat.Poll(out Packet p))
            {
                switch (p.t)
                {
                    case "hi":
                        // Both "hi" and "loginfail" clear _tokenPending, because either one
                        // settles a pending token login.
                        _tokenPending = false;
                        // A null notesTop is stored as an empty string before OnLoggedIn runs.
                        _notesTop = p.notesTop ?? "";
                        OnLoggedIn(p);
                        break;
                    case "notes":
                        OnNotes(p.notes);
                        break;
                    case "notes-top":
                        _notesTop = p.notesTop ?? "";
                        break;
                    case "loginfail":
                        _tokenPending = false;
                        // A token failure deletes the saved token and returns to the login view
                        // with an empty message. It breaks before the join and text handling
                        // below, so p.text is never shown on this path.
                        if (p.field == "token")
                        {
                            // 저장된 계정이 더는 안 맞는다 — 지우고 로그인 칸을 보인다
                            PlayerPrefs.DeleteKey(PrefToken);
                            PlayerPrefs.Save();
                            LoginMsg("");
                            SetView(_showTalk);
                            break;
                        }
                        // A failure on the join field opens the join form only if it is closed,
                        // then shows the server's text in either case.
                        if (p.field == "join" && !_joinOpen)
                            ShowJoin(true);
                        LoginMsg(p.text);
                        SetView(_showTalk);
                        break;
                    case "msg":
                        // Lupin labels the player's own messages with the fixed word "나" and
                        // everyone else's with their sender name, before the row itself is drawn.
                        LupinChat(p.uid == _chat.MyUid ? "나" : p.name, p.text);
                        if (p.uid == _chat.MyUid)
                        {
                            // Own messages skip name, title and avatar. The show payload is passed
                            // only when HasShow accepts it, and null otherwise.
                            Me(p.text, HasShow(p.show) ? p.show : null, p.at, p.pet, p.pr);
                            break;
                        }
                        // Other players' rows get tt replaced by -1 whenever the title is empty,
                        // so tt is only passed through alongside a title.
                        Them(p.name, p.text, HasShow(p.show) ? p.show : null, p.at, p.title, p.avatar,
                             string.IsNullOrEmpty(p.title) ? -1 : p.tt, p.lv, p.pet, p.pr, p.sp, p.ge, p.gc);
                        break;
                    case "sys":
                        // Messages flagged only go to OnlyMe and never reach the shout or plain
                        // system paths.
                        if (p.only)
                        {
                            OnlyMe(p.text);
                            break;
                        }
                        // A shout counts only when its kind is non-empty; otherwise the packet
                        // falls through to plain system text.
                        if (p.shout != null && !string.IsNullOrEmpty(p.shout.kind))
                        {
                            // A raid spawn also raises an outside notification before the shout
                            // row is added. The boss name falls back to a fixed default when
                            // empty. The hp value is formatted with "N0", so 1234567 becomes
                            // "1,234,567" in cultures that use commas.
                            if (p.shout.kind == "raid" && p.shout.ev == "spawn")
                            {
                                string boss = string.IsNullOrEmpty(p.shout.boss) ? "흑요석 드래곤" : p.shout.boss;
                                NotifyOut("raid", boss + Josa.Ee(boss) + " 깨어났다!", "월드 레이드",
                                          "체력 " + p.shout.hp.ToString("N0") + " · 오늘 1번 무료",
                                          Resources.Load<Texture2D>("boss/raid"));
                            }
                            ShoutRow(p.shout);
                            break;
                        }
                        TalkSys(p.text);
                        break;
                    case "who":
                        // A null user list becomes a count of 0 and an empty array, so later code
                        // can iterate without a null check. _onlineInfo is stored as sent, null
                        // included.
                        _online = p.users?.Length ?? 0;
                        _onlineNames = p.users ?? new string[0];
                        _onlineInfo = p.info;
                        // When the sheet whose title starts with the online-users heading is open,
                        // it is rebuilt from the new list. This happens before the channel fields
                        // below are updated.
                        if (_sheetTitleText != null && _sheetTitleText.StartsWith("접속 중"))
                            OpenUsers();
                        // Channel total and current channel change only when the packet carries a
                        // positive value, so a zero or missing field keeps the old one. _chCounts
                        // is overwritten every time, even with null.
                        if (p.channels > 0) _channels = p.channels;
                        if (p.ch > 0) _ch = p.ch;
                        _chCounts = p.counts;
                        RefreshStatus();
                        // The channel sheet is rebuilt after RefreshStatus, so it reads the
                        // already-updated _ch, _channels and _chCounts.
                        if (_sheetTitleText == "채널")
                            OpenChannels();
                        break;
                    case "chmoved":
                        // A non-positive channel keeps the current one. The rows and the last
                        // sender and date are cleared before the redraw, so the new channel's
                        // history does not group onto rows from the old channel.
                        _ch = p.ch > 0 ? p.ch : _ch;
                        _talkRows.Clear();
                        _lastTalkSender = null;
                        _lastTalkDate = null;
                        RedrawLog();
                        RenderHistory(p.log, _chat.MyUid);
                        TalkSys(p.text);
                        RefreshStatus();
                        break;
                    case "inspect":
                        // _profileSp is true only for sp == 1 and is set before ShowInspect so
                        // that method can read it.
                        _profileSp = p.sp == 1;
                        ShowInspect(p.name, p.equipped, p.avatar, p.title, p.tt, p.stats, p.online, p.pets);
                        break;
                    case "rank":
                        // The rank packet is always cached. The stats sheet is rebuilt only if it
                        // is open under the stats or ranking title and _statTab is 1; otherwise
                        // the cache waits for the next OpenStats.
                        _rank = p;
                        if (_sheetTitleText != "통계" && _sheetTitleText != "랭킹")
                            break;
                        if (_statTab != 1)
                            break;
                        OpenStats();
                        break;
                    case "blocked":
                        // The block list is replaced as a whole. A null user list leaves it empty.
                        _blocked.Clear();
                        if (p.users == null)
                            break;
                        foreach (string user in p.users)
                            _blocked.Add(user);
                        break;
                    case "err":
                        // 돌던 연출은 모두 접는다
                        ChestReelStop();
                        HatchFxFail();
                        AppraiseFxFail();
                        AscendFxFail();
                        PetFuseFxFail();
                        RefineFail();
                        // The error text always goes to OnlyMe, and Lupin gets a copy only while
                        // it is on.
                        OnlyMe(p.text);
                        if (_lupinOn)
                            LupinChat("알림", p.text);
                        break;
                    case "prog":
                        // These cases pass the raw JSON string on unparsed, and each handler does
                        // its own decoding; OnProg below is one of them.
                        OnProg(p.raw);
                        break;
                    case "market":
                        OnMarket(p.raw);
                        break;
                    case "raid":
                        OnRaid(p.raw);
                        break;
                    case "lotto":
                        OnLotto(p.raw);
                        break;
                    case "lottorace":
                        OnLottoRace(p.raw);
                        break;
                    case "guild":
                        OnGuildPacket(p.raw);
                        break;
                    case "glog":
                        OnGuildLog(p.raw);
                        break;
                    case "gmsg":
                        OnGuildMsg(p.raw);
                        break;
                    case "glist":
                        OnGList(p.raw);
                        break;
                    case "graid":
                        OnGRaid(p.raw);
                        break;
                    case "peek":
                        OnPeek(p.raw);
                        break;
                    case "mkhist":
                        OnMkHist(p.raw);
                        break;
                    case "mk":
                        OnMk(p.raw);
                        break;
                    case "mk-changed":
                        // The change notice only triggers a new market fetch while the exchange is
                        // open. Otherwise it is ignored.
                        if (ExchangeOpen)
                            _chat.MkView();
                        break;
                    case "state":
                        // Maintenance takes precedence, so a state packet in maintenance never
                        // reaches CheckVersion.
                        if (p.maintenance)
                        {
                            ShowMaintenance(p.reason);
                            break;
                        }
                        CheckVersion(p.version, p.chain);
                        break;
                    case "maint":
                        ShowMaintenance(p.reason);
                        break;
                    case "cheer":
                    {
                        // Cheer updates with an empty id, or with an id that has no registered
                        // button, are ignored.
                        if (string.IsNullOrEmpty(p.id))
                            break;
                        if (!_cheerLabels.TryGetValue(p.id, out Button button))
                            break;
                        // Only the count label is updated, and only if the button has a child with
                        // class "cheer-n".
                        Label count = button.Q<Label>(className: "cheer-n");
                        if (count != null)
                            count.text = p.n.ToString();
                        // 남이 누른 응원에만 불꽃을 터뜨린다
                        if (!_myCheers.Contains(p.id))
                            Firework(button.parent);
                        // An id found in _myCheers skips the firework once and is then removed.
                        // The next update for the same id fires the firework unless the id is
                        // added again.
                        _myCheers.Remove(p.id);
                        break;
                    }
                    case "kicked":
                        // Calls Backoff and stops Lupin before freezing the window, so the
                        // duplicate session ends in a frozen state instead of competing with the
                        // new login.
                        _chat.Backoff(86400);
                        LupinStop("다른 곳에서 로그인했어요", "이 창은 멈췄어요\n다시 켜면 여기서 이어져요", "kicked");
                        FreezeText("다른 곳에서 로그인했습니다", "이 창은 더 이상 캐지 않습니다.\n여기서 계속하려면 게임을 다시 켜세요.", true);
                        break;
                    case "netdown":
                        // The disconnect line is shown only after login, so drops before login
                        // stay silent.
                        if (_loggedIn)
                            TalkSys("연결이 끊겼습니다. 다시 붙는 중…");
                        break;
                }
            }
            // JustReconnected is checked after the queue is drained and reset here, so the
            // reconnect notice appears at most once per reconnection. It is suppressed while in
            // maintenance.
            if (_chat.JustReconnected)
            {
                _chat.JustReconnected = false;
                if (!_inMaintenance)
                    TalkSys("다시 연결되었습니다.");
            }
        }

        /// <summary>
        /// Completes a successful login: persists identity, resets the talk log, picks a welcome
        /// line, and draws history now or defers it to OnProg.
        /// </summary>
        void OnLoggedIn(Packet m)
        {
            AlertLoad(m.uid);
            // The maintenance flag is read before it is cleared, because the welcome choice below
            // depends on the old value.
            bool wasMaintenance = _inMaintenance;
            _inMaintenance = false;
            LupinStopClear("maint");
            _loggedIn = true;
            // The join field is saved trimmed, with null treated as empty. The token is
            // overwritten only when the server sends a non-empty one, so an older saved token
            // survives otherwise.
            PlayerPrefs.SetString(PrefUser, m.name);
            PlayerPrefs.SetString(PrefJoin, (_loginJoin.value ?? "").Trim());
            if (!string.IsNullOrEmpty(m.token))
                PlayerPrefs.SetString(PrefToken, m.token);
            PlayerPrefs.Save();
            _loginPw.value = "";
            LoginMsg("");
            _talkRows.Clear();
            _lastTalkSender = null;
            _lastTalkDate = null;
            // _tutPending carries the fresh-account fact to OnProg, which starts the tutorial on
            // the first progress load.
            if (m.fresh)
                _tutPending = true;
            // Welcome priority is fresh account first, then return from maintenance, then the
            // default line with the player's name.
            string welcome = m.fresh ? "계정을 만들었습니다. 다음부터는 자동으로 들어옵니다."
                           : wasMaintenance ? "점검이 끝났습니다. 다시 들어왔습니다."
                           : m.name + " 님으로 들어왔습니다.";
            // Rows can only be drawn once Items has its table. Without it, the history and welcome
            // line are stashed for OnProg.
            if (Items.Ready)
            {
                RenderHistory(m.log, m.uid);
                TalkSys(welcome);
            }
            else
            {
                // 품목표가 아직 없다 — PROG 뒤에 그린다
                _pendingLog = m.log ?? new Msg[0];
                // A null log was stored as an empty array, so a non-null _pendingLog alone marks
                // that a deferred draw is owed.
                _pendingUid = m.uid;
                _pendingWelcome = welcome;
            }
            CheckVersion(m.version, m.chain);
            SetView(true);
        }

        /// <summary>
        /// Draws a message log with _historyMode raised for the whole pass. A null log does
        /// nothing.
        /// </summary>
        void RenderHistory(Msg[] log, string myUid)
        {
            if (log == null)
                return;
            // The finally block lowers _historyMode even if drawing a row throws, so live messages
            // afterwards are not treated as history.
            _historyMode = true;
            try
            {
                RenderHistoryRows(log, myUid);
            }
            finally
            {
                _historyMode = false;
            }
        }

        /// <summary>
        /// Makes two passes over the same log. The first refills Lupin's recent-speech buffer. The
        /// second draws every non-null entry as a shout, system line, own row or other player's
        /// row.
        /// </summary>
        void RenderHistoryRows(Msg[] log, string myUid)
        {
            // 루핀 말풍선이 읽을 사람 말부터 채운다
            _lpChat.Clear();
            // The Lupin pass skips shouts, npc lines and empty text, and flattens newlines to
            // spaces. It drops the oldest entry whenever the count passes LupinKeep; with
            // LupinKeep 3 and five lines, only the last three remain.
            foreach (Msg msg in log)
            {
                if (msg == null)
                    continue;
                if (msg.shout != null && !string.IsNullOrEmpty(msg.shout.kind))
                    continue;
                if (msg.uid == "npc" || string.IsNullOrEmpty(msg.text))
                    continue;
                // The null-coalescing operator binds tighter than the conditional, so own lines
                // read "나" and others use their name or an empty string.
                string who = msg.uid == myUid ? "나" : msg.name ?? "";
                _lpChat.Add((who, msg.text.Replace('\n', ' ')));
                if (_lpChat.Count > LupinKeep)
                    _lpChat.RemoveAt(0);
            }
            if (_lupinOn)
                LupinDrawLines();

            foreach (Msg msg in log)
            {
                if (msg == null)
                    continue;
                // Unlike the first pass, npc lines with empty text are still drawn here, through
                // TalkSys.
                if (msg.shout != null && !string.IsNullOrEmpty(msg.shout.kind))
                    ShoutRow(msg.shout);
                else if (msg.uid == "npc")
                    TalkSys(msg.text);
                else if (msg.uid == myUid)
                    Me(msg.text, HasShow(msg.show) ? msg.show : null, msg.at, msg.pet, msg.pr);
                else
                    Them(msg.name, msg.text, HasShow(msg.show) ? msg.show : null, msg.at, msg.title, msg.avatar,
                         string.IsNullOrEmpty(msg.title) ? -1 : msg.tt, msg.lv, msg.pet, msg.pr, msg.sp, msg.ge, msg.gc);
            }
        }

        /// <summary>
        /// Reports a recombination result: one log line naming the consumed items and the reward,
        /// plus a rarity-colored toast unless _fuseQuiet is set.
        /// </summary>
        void RecombResultUI(RecombResult r)
        {
            // A null used list yields an empty string, so the log line still forms.
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            string reward = Items.NameOf(r.reward);
            Sys("재조합 — " + used + " → " + reward + Josa.Ee(reward) + " 나왔습니다.\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_fuseQuiet)
            {
                Rarity rarity = Items.RarityOf(r.reward);
                Toast(reward, "재조합 · " + Rarities.Name(rarity) + " · 미감정", true,
                      Rarities.Color(rarity), r.reward, -1, null, 0, false);
            }
        }

        /// <summary>
        /// Reports a single equipment fusion. A burst and an empty reward are handled the same way:
        /// everything used is gone.
        /// </summary>
        void FuseEquipResultUI(FuseEquipResult r)
        {
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            // The burst toast uses the first consumed item as its icon, or null when none is
            // listed.
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                Sys("장비 합성 — " + used + " 이(가) 터졌습니다. 남은 것이 없습니다.");
                if (!_fuseQuiet)
                    Toast("터졌다…", used + "\n사라졌습니다", false, null,
                          r.used != null && r.used.Length != 0 ? r.used[0] : null, -1, null, 0, false);
                return;
            }
            string reward = Items.NameOf(r.reward);
            // A tier of 1 or more is an upgrade, below 0 a downgrade, and 0 adds no note. The
            // toast's success flag is tier >= 0, so only a downgrade shows as a failure.
            string tier = r.tier >= 1 ? "한 등급 위!" : r.tier < 0 ? "한 등급 아래… 쪽박" : "";
            Sys("장비 합성 — " + used + " → " + reward + Josa.Ee(reward) + " 나왔습니다." +
                (tier != "" ? "  (" + tier + ")" : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_fuseQuiet)
            {
                Rarity rarity = Items.RarityOf(r.reward);
                Toast(r.tier >= 1 ? "합성 성공!  " + reward : reward,
                      tier != "" ? tier : Rarities.Name(rarity) + " · 미감정",
                      r.tier >= 0, Rarities.Color(rarity), r.reward, -1, null, 0, false);
            }
        }

        /// <summary>
        /// Reports a batch equipment fusion and keeps the result in _fuseAllLast. Each entry adds a
        /// toast line. The entry with the highest rarity is featured, and on a tie the first one
        /// stays because the comparison is strict.
        /// </summary>
        void FuseEquipAllResultUI(FuseEquipAllResult r)
        {
            _fuseAllLast = r;
            var lines = new List<ToastLine>();
            var names = new List<string>();
            int bursts = 0;
            int ups = 0;
            string best = null;
            int bestRarity = -1;
            foreach (FuseEquipOne one in r.results)
            {
                if (one.burst || string.IsNullOrEmpty(one.reward))
                {
                    bursts++;
                    lines.Add(new ToastLine("터짐…", new Color(0.62f, 0.67f, 0.72f), null, false));
                    continue;
                }
                Rarity rarity = Items.RarityOf(one.reward);
                if (one.tier > 0)
                    ups++;
                // Names are wrapped in rich-text color tags built from LogHex for the log line.
                // Toast lines carry plain names with an up or down arrow instead.
                names.Add("<color=#" + LogHex(rarity) + ">" + Items.NameOf(one.reward) + "</color>");
                lines.Add(new ToastLine(Items.NameOf(one.reward) + (one.tier > 0 ? "  ▲" : one.tier < 0 ? "  ▼" : ""),
                                        Rarities.Color(rarity), one.reward, false));
                if ((int)rarity > bestRarity)
                {
                    bestRarity = (int)rarity;
                    best = one.reward;
                }
            }
            // The separator before the burst count appears only when there are also names. Rewards
            // A and B with one burst give "A, B · 터짐 1" inside the summary.
            Sys("장비 일괄 합성 " + r.n + "묶음 — " + (names.Count > 0 ? string.Join(", ", names) : "") +
                (bursts > 0 ? (names.Count > 0 ? " · " : "") + "터짐 " + bursts : "") +
                "\n미감정 상태입니다. 가방에서 감정하세요.");
            // The int passed after the icon is picked from the best rarity: 2 at rarity 4 or
            // above, 1 at 3, otherwise 0. A best rarity of 3 therefore passes 1.
            if (best != null && !_fuseQuiet)
            {
                // 가장 좋은 것 하나를 내세우고 나머지는 펼쳐 본다
                Toast(Items.NameOf(best),
                      r.n + "묶음 중 가장 좋은 것" + (ups > 0 ? "\n한 등급 위 " + ups : "") + (bursts > 0 ? "\n터짐 " + bursts : ""),
                      true, Rarities.Color((Rarity)bestRarity), best,
                      bestRarity >= 4 ? 2 : bestRarity >= 3 ? 1 : 0, lines, 0, false);
                return;
            }
            // Reached only when no reward survived, or when quiet mode suppressed the featured
            // toast above; that second case shows nothing here either.
            if (!_fuseQuiet)
                Toast("전부 터졌다…", r.n + "묶음이 사라졌습니다", false, null, "eq_pick_basic", -1, null, 0, false);
        }

        /// <summary>
        /// Returns fusion results grouped by outcome, as a new list the caller may sort freely.
        /// </summary>
        static List<FuseAgg> FuseGroups(ProgPacket p)
        {
            // Server-side aggregates are preferred whenever present, and the list is copied so
            // sorting does not reorder p.fuseAgg.
            if (p.fuseAgg != null && p.fuseAgg.Length != 0)
                return new List<FuseAgg>(p.fuseAgg);
            var groups = new List<FuseAgg>();
            if (p.fuseAll == null)
                return groups;
            foreach (FuseResult f in p.fuseAll)
            {
                // Bursts get an empty reward, so all bursts with the same tier merge into one
                // group. Entries [A tier 0, A tier 0, burst tier 0] become {A, 0, n 2} and {"", 0,
                // burst, n 1}.
                bool burst = f.burst || string.IsNullOrEmpty(f.reward);
                string reward = burst ? "" : f.reward;
                // A linear Find per entry keeps the first-seen order of groups before the caller
                // sorts them.
                FuseAgg same = groups.Find(x => x.burst == burst && x.reward == reward && x.tier == f.tier);
                if (same != null)
                    same.n++;
                else
                    groups.Add(new FuseAgg { reward = reward, tier = f.tier, burst = burst, n = 1 });
            }
            return groups;
        }

        /// <summary>
        /// Reports crafting fusion results from a progress packet, on a multi-batch path or a
        /// single-result path.
        /// </summary>
        void FuseResultUI(ProgPacket p)
        {
            // The bag-full warning is printed before the null check on fuse, so it appears even
            // when no fuse result came back.
            if (p.batchFull > 0)
                Sys("가방이 " + p.batchFull + "칸에 닿아 " + p.fuseN + "묶음까지만 조합했습니다. 감정·판매·장비 합성으로 가방을 비운 뒤 이어서 하세요.");
            FuseResult fuse = p.fuse;
            if (fuse == null)
                return;
            string src = Items.NameOf(fuse.id);

            // The && binds tighter than ||, so the grouped path runs when fuseAll has more than
            // one entry or fuseAgg has any.
            if (p.fuseAll != null && p.fuseAll.Length > 1 || p.fuseAgg != null && p.fuseAgg.Length != 0)
            {
                // 여러 묶음 — 같은 결과끼리 묶어 좋은 것부터
                List<FuseAgg> groups = FuseGroups(p);
                // Non-burst groups sort ahead of bursts, in descending rarity. List.Sort is not
                // stable, so equal-rarity groups may come out in any order.
                groups.Sort((x, y) =>
                {
                    if (x.burst == y.burst)
                        return ((int)Items.RarityOf(y.reward)).CompareTo((int)Items.RarityOf(x.reward));
                    return x.burst ? 1 : -1;
                });
                int total = 0;
                foreach (FuseAgg g in groups)
                    total += g.n;
                int bursts = 0;
                var names = new List<string>();
                var lines = new List<ToastLine>();
                string best = null;
                Rarity bestRarity = Rarity.일반;
                int bestTier = 0;
                foreach (FuseAgg g in groups)
                {
                    string times = g.n > 1 ? " ×" + g.n : "";
                    if (g.burst)
                    {
                        bursts += g.n;
                        lines.Add(new ToastLine("터짐…" + times, new Color(0.62f, 0.67f, 0.72f), null, false));
                        continue;
                    }
                    Rarity rarity = Items.RarityOf(g.reward);
                    names.Add("<color=#" + LogHex(rarity) + ">" + Items.NameOf(g.reward) + times + "</color>");
                    lines.Add(new ToastLine(Items.NameOf(g.reward) + times +
                                            (g.tier >= 2 ? "  ▲▲" : g.tier == 1 ? "  ▲" : g.tier < 0 ? "  ▼" : ""),
                                            Rarities.Color(rarity), g.reward, false));
                    // After the sort, the first non-burst group sets best, and the strict
                    // comparison keeps it, so best is the top-sorted reward.
                    if (best == null || (int)rarity > (int)bestRarity)
                    {
                        best = g.reward;
                        bestRarity = rarity;
                        bestTier = g.tier;
                    }
                }
                Sys(src + " " + total + "묶음 조합 — " + (names.Count > 0 ? string.Join(", ", names) : "") +
                    (bursts > 0 ? (names.Count > 0 ? " · " : "") + "터짐 " + bursts : "") +
                    "\n미감정 상태입니다. 가방에서 감정하세요.");
                if (best != null && !_fuseQuiet)
                {
                    Toast(Items.NameOf(best),
                          total + "묶음 중 가장 좋은 것" + (bestTier >= 2 ? "\n두 등급 위!!" : bestTier == 1 ? "\n한 등급 위" : "") +
                          (bursts > 0 ? "\n터짐 " + bursts : ""),
                          true, Rarities.Color(bestRarity), best, -1, lines, 0, false);
                    return;
                }
                // The all-burst toast reports items lost as batches times _s.fuseCount; 4 batches
                // at a count of 10 report 40.
                if (!_fuseQuiet)
                    Toast("전부 터졌다…", src + " " + (total * _s.fuseCount) + "개가 사라졌습니다", false, null, fuse.id, -1, null, 0, false);
                return;
            }

            // With one result, a burst or an empty reward reports fuse.used items lost.
            if (fuse.burst || string.IsNullOrEmpty(fuse.reward))
            {
                Sys(src + " " + fuse.used + "개가 조합 중에 터졌습니다. 남은 것이 없습니다.");
                if (!_fuseQuiet)
                    Toast("터졌다…", src + " " + fuse.used + "개가 사라졌습니다", false, null, fuse.id, -1, null, 0, false);
                return;
            }
            string reward = Items.NameOf(fuse.reward);
            // A tier of 2 or more gets the strongest note and the "대박" toast prefix, 1 a single
            // upgrade, and below 0 a downgrade.
            string tier = fuse.tier >= 2 ? "두 등급 위!! 대박" : fuse.tier == 1 ? "한 등급 위!" : fuse.tier < 0 ? "한 등급 아래… 쪽박" : "";
            Sys(src + " " + fuse.used + "개 → " + reward + Josa.Ee(reward) + " 나왔습니다." +
                (tier != "" ? "  (" + tier + ")" : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_fuseQuiet)
            {
                Rarity rarity = Items.RarityOf(fuse.reward);
                Toast(fuse.tier >= 2 ? "대박!  " + reward : reward,
                      tier != "" ? tier : Rarities.Name(rarity) + " · 미감정",
                      fuse.tier >= 0, Rarities.Color(rarity), fuse.reward, -1, null, 0, false);
            }
        }

        /// <summary>
        /// Applies one progress packet. A parse failure is logged as a warning and the packet is
        /// dropped, so state stays as it was.
        /// </summary>
        void OnProg(string json)
        {
            ProgPacket prog;
            try
            {
                prog = JsonUtility.FromJson<ProgPacket>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TalleNo] 진행을 읽지 못했습니다: " + e.Message);
                return;
            }
            if (prog == null)
                return;
            // The item table is replaced only when the packet carries a non-empty one.
            if (prog.items != null && prog.items.Length != 0)
                Items.SetTable(prog.items);
            // Draws history deferred by OnLoggedIn once Items is ready. Clearing _pendingLog first
            // makes it run only once.
            if (_pendingLog != null && Items.Ready)
            {
                Msg[] log = _pendingLog;
                _pendingLog = null;
                RenderHistory(log, _pendingUid);
                TalkSys(_pendingWelcome);
            }
            // 시장·짐마차는 바뀔 때만 온다 — 안 왔으면 보던 것을 잇는다
            if (prog.market == null || prog.market.rows == null || prog.market.rows.Length == 0)
                prog.market = _s.market;
            // Cart presence is read from the raw JSON text, so a packet with a "carts" key counts
            // as fresh even if the array is empty. Without the key, the previous carts are carried
            // over and the timestamps are left alone.
            _cartsFresh = json.Contains("\"carts\":");
            if (_cartsFresh)
                _cartsAt = _cartsGotAt = Time.realtimeSinceStartup;
            else
                prog.carts = _s != null ? _s.carts : null;

            // The first load is judged before _s is replaced, when no state exists or the old one
            // was never loaded. The first-load dialogs below depend on this.
            bool first = _s == null || !_s.loaded;
            _s = prog;
            _s.loaded = true;
            _sinceProg = 0f;

            // The tutorial starts 1200 ms later on first load, either when a fresh account flagged
            // it or when it was never seen, nothing was mined, and days is at most 1.
            if (first && (_tutPending || !TutorialSeen() && _s.totalMined <= 0 && _s.days <= 1))
            {
                _tutPending = false;
                _root.schedule.Execute(StartTutorial).ExecuteLater(1200);
            }
            // The nickname dialog fires after 4500 ms and rechecks at that moment. It opens only
            // if no tutorial or item popup is showing, the player is still logged in, and the
            // nickname is still unset.
            if (first && _loggedIn && !_chat.NickSet)
            {
                _root.schedule.Execute(() =>
                {
                    if (_tut == null && _itemPop == null && _loggedIn && !_chat.NickSet)
                        NicknameDialog(true);
                }).ExecuteLater(4500);
            }
            // The three candidates are captured now and shown after 1500 ms, unless a pick screen
            // has appeared by then.
            if (first && _s.pick3 != null && _s.pick3.Length == 3 && _pick3 == null)
            {
                string[] cands = _s.pick3;
                _root.schedule.Execute(() =>
                {
                    if (_pick3 == null)
                        Pick3Screen(cands, true);
                }).ExecuteLater(1500);
            }

            if (prog.tooLong)
                Sys("3일 넘게 비우셨네요. 그동안의 보상은 없습니다.");
            // The away summary needs lines and at least 300 seconds away, because away goes
            // through TimeSpan.FromSeconds. 299 shows nothing and 300 reports five minutes.
            if (prog.awayLines != null && prog.awayLines.Length != 0 && prog.away >= 300)
            {
                Sys("자리를 비운 " + Hours(TimeSpan.FromSeconds(prog.away)) + " 동안 캔 것입니다.");
                ShowLines(prog.awayLines, prog.awayDrops, prog.awayDropAt);
                OfflinePop(prog.away, prog.awayGold, prog.awayCrits, prog.awayDrops);
            }
            ShowLines(prog.lines, prog.drops, prog.dropAt);
            if (string.IsNullOrEmpty(prog.act) && prog.tickGold > 0)
                GoldGain(prog.tickGold, prog.tickCrits);
            // Sold entries are counted by lines containing the sold marker text. One sale uses the
            // singular message; three show the count 3.
            if (prog.mailed != null && prog.mailed.Length != 0)
            {
                Sys("지급함에서 받았습니다.\n" + string.Join("\n", prog.mailed));
                int sold = 0;
                foreach (string line in prog.mailed)
                    if (line.Contains("사 갔습니다"))
                        sold++;
                if (sold > 0)
                    Toast("거래소에서 팔렸습니다!",
                          sold == 1 ? "자리를 비운 사이 하나가 팔렸어요 · 채팅에 내역" : "자리를 비운 사이 " + sold + "건이 팔렸어요 · 채팅에 내역",
                          true, null, null, 1, null, 0, false);
            }
            // These run after the log lines and before RefreshStatus, so the status bar reflects
            // whatever they changed.
            GrowthOnProg(prog);
            DispatchArrived(prog);
            ReportAction(prog);
            RefreshStatus();

            // 행동이 끝났다 — 보던 창을 다시 연다. 연출이 돌면 끝난 뒤로 미룬다
            if (!string.IsNullOrEmpty(prog.act) && _reopen != null)
            {
                // After an action, the reopen waits for a running reel (_reopenAfterReel) or for
                // any effect (_reopenAfterFx, consumed by ReopenAfterFx). Otherwise the saved view
                // reopens immediately.
                if (_reel != null)
                {
                    _reopenAfterReel = true;
                    return;
                }
                if (FuseFxRunning || ForgeFxRunning || AppraiseFxRunning || AscendFxRunning || PetFuseFxRunning)
                {
                    _reopenAfterFx = true;
                    return;
                }
                _reopen();
                return;
            }
            // Passive progress reopens the view only when drops or mail arrived and no item popup,
            // reel or gacha is showing.
            if (string.IsNullOrEmpty(prog.act) && _reopen != null)
            {
                if (prog.drops != null && prog.drops.Length != 0 || prog.mailed != null && prog.mailed.Length != 0)
                {
                    if (_itemPop == null && _reel == null && _gacha == null)
                        _reopen();
                }
            }
        }

        /// <summary>
        /// Runs a reopen deferred by OnProg while an effect ran. The flag is cleared first, so
        /// repeated calls reopen at most once, and a null _reopen does nothing.
        /// </summary>
        void ReopenAfterFx()
        {
            if (!_reopenAfterFx)
                return;
            _reopenAfterFx = false;
            _reopen?.Invoke();
        }
    }
}
