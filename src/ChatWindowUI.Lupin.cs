/*
 * Runs a compact self-play chat overlay and an in-game memory probe for the chat window. The
 * overlay lives in its own UIDocument panel, built once by LupinBuild and shown or hidden by
 * LupinToggle, while the main window's root is hidden. LupinPoll runs every frame and calls
 * LupinPump, which paces queued chat sends and finishes input clearing deferred from key handlers.
 * Chat history in _lpChat is kept even when the overlay is off, so LupinDrawLines can rebuild rows
 * on entry. The memory section reports profiler totals on a sheet and, under the -memsnap
 * argument, logs timed figures and takes snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---- /lupin (self-play chat overlay) -------------------------------
        void LupinChat(string who, string say)
        {
            // Empty lines are ignored; newlines become spaces so each entry renders as a single
            // overlay row.
            if (string.IsNullOrEmpty(say)) return;
            // History is recorded even while the overlay is hidden; only the oldest entries beyond
            // LupinKeep are dropped.
            _lpChat.Add((who ?? "", say.Replace('\n', ' ')));
            while (_lpChat.Count > LupinKeep) _lpChat.RemoveAt(0);
            if (_lupinOn && _lpLines != null)
            {
                // Sample the scroll position before adding the row; a 2px tolerance still counts
                // as "at the bottom", so new lines auto-scroll only when the reader hasn't
                // scrolled up.
                var atBottom = _lpLines.verticalScroller.value >= _lpLines.verticalScroller.highValue - 2f;
                _lpLines.Add(LupinRow(who ?? "", say.Replace('\n', ' ')));
                while (_lpLines.contentContainer.childCount > LupinKeep) _lpLines.contentContainer.RemoveAt(0);
                // The visible rows are capped at LupinKeep the same way as the history list.
                if (atBottom) LupinScrollEnd();
            }
        }
        // Stop notice on the overlay (update · kicked). Overlay message + native notification while in the background.
        void LupinStop(string title, string sub, string kind)
        {
            // The stop notice is stored even when the overlay isn't built, so LupinStopDraw can
            // show it later when the overlay is opened.
            _lpStopInfo = (title, sub, kind);
            // A native notification is raised only when the overlay is on and the main window is
            // in the background.
            if (_lupinOn && Notifier.MainInBackground())
                Notifier.Show(title, "TALLENO", sub, NotifyColor("rob"), null);
            LupinStopDraw();
        }
        void LupinStopClear(string kind)
        {
            // Clears only a notice of the same kind, so clearing "update" leaves a pending
            // "kicked" notice in place.
            if (_lpStopInfo == null || _lpStopInfo.Value.Item3 != kind) return;
            _lpStopInfo = null; LupinStopDraw();
        }
        void LupinStopDraw()
        {
            // Nothing to draw before LupinBuild has created the overlay.
            if (_lp == null) return;
            // Any previous bar is removed first, so repeated calls never stack notices.
            _lpStopEl?.RemoveFromHierarchy(); _lpStopEl = null;
            // With no notice pending, the input is re-enabled and no bar is drawn.
            if (_lpStopInfo == null) { _lpInput?.SetEnabled(true); return; }
            var (title, sub, kind) = _lpStopInfo.Value;
            var bar = new VisualElement(); bar.AddToClassList("lp-stop");
            var t = new Label(title); t.AddToClassList("lp-stop-t"); bar.Add(t);
            if (!string.IsNullOrEmpty(sub)) { var s = new Label(sub); s.AddToClassList("lp-stop-s"); bar.Add(s); }
            var row = new VisualElement(); row.AddToClassList("lp-stop-btns");
            void LupinAck(string label, Action act, bool primary = false)
            {
                var btn = new Button(act) { text = label };
                btn.AddToClassList("lp-stop-btn");
                if (primary) btn.AddToClassList("lp-stop-primary");
                row.Add(btn);
            }
            // The primary button depends on kind: "update" opens UpdateUrl and "kicked" quits; any
            // other kind gets no primary button.
            if (kind == "update") LupinAck("업데이트", () => Application.OpenURL(UpdateUrl), primary: true);
            else if (kind == "kicked") LupinAck("게임 종료", QuitForReal, primary: true);
            // Every notice also offers a button that leaves the overlay and returns to the main
            // window.
            LupinAck("창 열기", () => LupinToggle(false));
            bar.Add(row);
            _lp.Add(bar); _lpStopEl = bar;
            // The chat input stays disabled for as long as a notice bar is shown.
            _lpInput?.SetEnabled(false);
        }
        // Mode toggle. Not available before login; while on, the main window is hidden and only the overlay is shown.
        void LupinToggle(bool on)
        {
            // Repeated calls with the current state do nothing, which keeps the refresh tick from
            // being restarted.
            if (on == _lupinOn) return;
            if (on && !_loggedIn) return;
            _lupinOn = on;
            // Popups and the sheet are closed before the main window is hidden, so none is left
            // open behind the overlay.
            if (on) { ClosePop(); CloseSheet(); }
            // The overlay panel is built lazily on first use; later calls return at once.
            LupinBuild();
            WindowShell.SetLupin(on);
            _lp.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (_lpMain != null) _lpMain.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            if (on)
            {
                LupinRefresh(); LupinDrawLines();
                LupinStopDraw();
                // The previous tick is paused before scheduling a new one, so at most one 500 ms
                // refresh loop runs.
                _lpTick?.Pause();
                // The refresh re-checks _lupinOn in case the tick fires after the overlay was
                // turned off.
                _lpTick = _lp.schedule.Execute(() => { if (_lupinOn) LupinRefresh(); }).Every(500);
                // After expanding, focus the input.
                _lpInput.schedule.Execute(() => _lpInput.Focus()).ExecuteLater(80);
            }
            else { _lpTick?.Pause(); _lpTick = null; }
        }
        // Called every frame: pending sends and the exit request, whether the overlay is on or not.
        void LupinPoll()
        {
            LupinPump();
            // The exit request is a flag set elsewhere; it is consumed here and reset whether or
            // not the overlay is on.
            if (WindowShell.LupinExitAsk) { WindowShell.LupinExitAsk = false; if (_lupinOn) LupinToggle(false); }
        }
        void LupinBuild()
        {
            // Built once; the panel and its elements are reused on every toggle.
            if (_lp != null) return;
            _lpMain = _root.Q("root");
            // Own panel, drawn 10 above the main panel, at 1:1 pixel scale.
            var src = GetComponent<UIDocument>();
            var settings = src.panelSettings;
            // The main panel settings are copied rather than edited, so changing the scale mode
            // and sorting order leaves the main window unaffected.
            var cps = UnityEngine.Object.Instantiate(settings);
            cps.name = "LupinPanel";
            cps.scaleMode = PanelScaleMode.ConstantPixelSize;
            cps.scale = 1f;
            cps.sortingOrder = settings.sortingOrder + 10;
            var go = new GameObject("LupinPanel");
            // The GameObject stays inactive until panelSettings and sortingOrder are assigned, so
            // the document is enabled with its final settings.
            go.SetActive(false);
            var d = go.AddComponent<UIDocument>();
            d.panelSettings = cps;
            d.sortingOrder = src.sortingOrder + 10;
            go.SetActive(true);
            _lpRoot = d.rootVisualElement;
            _lpRoot.pickingMode = PickingMode.Ignore; // empty area doesn't take clicks
            // Share the main element's StyleSheets.
            var shared = new System.Collections.Generic.HashSet<StyleSheet>();
            // Walk from the main root up through its parents, collecting each stylesheet once; the
            // HashSet prevents duplicates when an ancestor repeats a sheet.
            for (var a = _lpMain; a != null; a = a.parent)
                for (int i = 0; i < a.styleSheets.count; i++)
                {
                    var ss = a.styleSheets[i];
                    if (ss != null && shared.Add(ss)) _lpRoot.styleSheets.Add(ss);
                }
            // If _lpMain is missing or has no sheets, loaded StyleSheet assets named "ChatWindow"
            // are used instead.
            if (shared.Count == 0) // Fallback when none were found on the main hierarchy
                foreach (var ss in Resources.FindObjectsOfTypeAll<StyleSheet>())
                    if (ss != null && ss.name == "ChatWindow" && shared.Add(ss)) _lpRoot.styleSheets.Add(ss);
            _lpRoot.style.unityFontDefinition = _root.style.unityFontDefinition;
            // The main window uses class selector styles like .window (CSS vars → var(--x) dependent), but the new panel root has no class, so it doesn't match and the background is transparent.
            // Replicate the root classes of the source UXML as-is → .window styles apply
            foreach (var cls in _root.GetClasses()) _lpRoot.AddToClassList(cls);
            _lp = new VisualElement(); _lp.AddToClassList("lupin");
            var top = new VisualElement(); top.AddToClassList("lp-top");
            // The gold label ignores pointer input so clicks pass through to what is beneath it.
            _lpGold = new Label("0"); _lpGold.AddToClassList("lp-gold"); _lpGold.pickingMode = PickingMode.Ignore;
            top.Add(_lpGold);
            var back = new Button(() => LupinToggle(false)); back.AddToClassList("lp-back");
            // Back icon returns to the main window; its tint changes on hover.
            var ic = new Icon(IconKind.Mask, 17); back.Add(ic); ic.Tint = Theme.HeaderIcon;
            back.RegisterCallback<PointerEnterEvent>(_ => ic.Tint = Theme.HeaderIconHover);
            back.RegisterCallback<PointerLeaveEvent>(_ => ic.Tint = Theme.HeaderIcon);
            top.Add(back);
            _lp.Add(top);
            var chips = new VisualElement(); chips.AddToClassList("lp-chips");
            // The floor chip is a display-only button with picking disabled; the cart and rob
            // chips are the clickable ones.
            _lpFloor = new Button { text = "" }; _lpFloor.AddToClassList("lp-chip"); _lpFloor.pickingMode = PickingMode.Ignore;
            chips.Add(_lpFloor);
            // The cart chip collects the cart and the rob chip blocks a robbery; both go through
            // Act.
            _lpCart = new Button(() => Act(() => _chat.CartCollect())); _lpCart.AddToClassList("lp-chip"); _lpCart.AddToClassList("lp-chip-ok");
            chips.Add(_lpCart);
            _lpRob = new Button(() => Act(() => _chat.CartBlock())); _lpRob.AddToClassList("lp-chip"); _lpRob.AddToClassList("lp-chip-warn");
            chips.Add(_lpRob);
            _lp.Add(chips);
            _lpLines = new ScrollView(ScrollViewMode.Vertical); _lpLines.AddToClassList("lp-lines");
            _lpLines.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _lpLines.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // A wheel step equals one 17px line, matching the snapped list height.
            _lpLines.mouseWheelScrollSize = 17f;
            // Snap the list height to whole 17px lines (at least 4); the rest of the box stays empty.
            var linebox = new VisualElement(); linebox.AddToClassList("lp-lines-box");
            linebox.Add(_lpLines);
            linebox.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float ph = linebox.resolvedStyle.height - linebox.resolvedStyle.paddingTop - linebox.resolvedStyle.paddingBottom;
                if (float.IsNaN(ph) || ph <= 0) return;
                // Example: 100px of inner height gives floor(100/17) = 5 lines, so 85px; 50px
                // gives 2, which is raised to the minimum of 4, so 68px.
                float want = Mathf.Max(4, Mathf.FloorToInt(ph / 17f)) * 17f;
                // The 0.5px tolerance stops the height change from retriggering this geometry
                // callback endlessly.
                if (Mathf.Abs(_lpLines.resolvedStyle.height - want) < 0.5f) return;
                _lpLines.style.height = want;
                // After resizing, the list is scrolled to the end a little later, once the new
                // layout has applied.
                _lpLines.schedule.Execute(() => _lpLines.scrollOffset = new Vector2(0, float.MaxValue)).ExecuteLater(30);
            });
            _lp.Add(linebox);
            _lpInput = new TextField { maxLength = 200 };
            _lpInput.AddToClassList("lp-input");
            _lpInput.textEdition.placeholder = "메시지 입력";
            // Enter during IME composition only records the send; LupinPump sends and clears the field once the composition has settled.
            _lpInput.RegisterCallback<KeyDownEvent>(e =>
            {
                // Only Return and keypad Enter are handled here.
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                if (!string.IsNullOrEmpty(Input.compositionString))
                { _lpSendWanted = true; return; } // Sent by LupinPump after IME settles
                e.StopPropagation();
                LupinSend();
            }, TrickleDown.TrickleDown);
            _lp.Add(_lpInput);
            _lpRoot.Add(_lp);
        }
        void LupinSend()
        {
            // Whitespace-only input trims to empty and is ignored, as is any input while logged
            // out or frozen.
            var t = _lpInput.value?.Trim();
            if (string.IsNullOrEmpty(t) || !_loggedIn || _frozen) return;
            _lpClearWanted = true; // Clear the field later (LupinPump) — do not clear immediately on Enter
            // Slash commands run immediately and are not paced, though the field is still cleared.
            if (t.StartsWith("/")) { RunCommand(t); return; }
            // At most five lines wait in the queue; a line sent while it is full is dropped, but
            // the field is still cleared.
            if (_lpOut.Count < 5) _lpOut.Enqueue(t);
            // Sending is paced by LupinPump (0.75s apart).
        }
        // Every frame: paced sending of overlay chat and deferred cleanup of the input field.
        void LupinPump()
        {
            // Nothing runs until LupinBuild has created the input.
            if (_lpInput == null) return;
            // Keep IME composition on while the overlay input has focus
            if (_lupinOn && _lpInput.panel != null && _lpInput.panel.focusController.focusedElement == _lpInput &&
                Input.imeCompositionMode != IMECompositionMode.On)
                Input.imeCompositionMode = IMECompositionMode.On;
            // The clear happens before a deferred send, so a send made below sets _lpClearWanted
            // and is cleared on the next frame.
            if (_lpClearWanted) // Clear the field after a send
            {
                _lpClearWanted = false;
                // The value is set without notifying listeners, and the caret is reset to the
                // start.
                _lpInput.SetValueWithoutNotify("");
                _lpInput.SelectRange(0, 0);
                if (_lupinOn) _lpInput.Focus();
            }
            if (_lpSendWanted) // Enter was pressed during IME composition: send now
            {
                _lpSendWanted = false;
                LupinSend();
                if (_lupinOn) _lpInput.Focus();
            }
            // Paced sending, one message per 0.75s.
            if (_lpOut.Count > 0 && Time.realtimeSinceStartup - _lpLastSay >= 0.75f && _loggedIn && !_frozen)
            {
                _lpLastSay = Time.realtimeSinceStartup;
                _chat.Say(_lpOut.Dequeue());
            }
        }
        void LupinRefresh()
        {
            if (_lp == null) return;
            // "N0" adds group separators without decimals, e.g. 1234567 becomes "1,234,567".
            _lpGold.text = ShownGold().ToString("N0");
            var f = _s.floor;
            // A positive floor number is shown with a suffix; a missing floor or zero falls back
            // to a fixed label.
            _lpFloor.text = f != null && f.n > 0 ? f.n + "층" : "광산";
            var d = _s.dispatch;
            var cart = d?.cart;
            bool underRob = CartUnderRob();
            bool hasCart = cart != null && cart.items != null && cart.items.Length > 0;
            // The cart chip appears only with a non-empty cart and no robbery in progress; the rob
            // chip replaces it during a robbery.
            _lpCart.style.display = hasCart && !underRob ? DisplayStyle.Flex : DisplayStyle.None;
            // mature is a fraction: 0.456 gives 46%.
            if (hasCart) _lpCart.text = "광차 " + Mathf.RoundToInt(cart.mature * 100) + "% · 걷기";
            _lpRob.style.display = underRob ? DisplayStyle.Flex : DisplayStyle.None;
            if (underRob)
            {
                // The rob chip is clickable only while blocks remain.
                var blocked = d.blockLeft > 0;
                _lpRob.text = blocked ? "털리는 중 · 막기" : "털리는 중 · 막기 없음";
                _lpRob.SetEnabled(blocked);
            }
        }
        void LupinDrawLines()
        {
            if (_lpLines == null) return;
            _lpLines.Clear();
            // The list is rebuilt from the stored history, which keeps lines received while the
            // overlay was hidden.
            foreach (var (who, say) in _lpChat) _lpLines.Add(LupinRow(who, say));
            LupinScrollEnd();
        }
        static VisualElement LupinRow(string who, string say)
        {
            var row = new VisualElement(); row.AddToClassList("lp-line");
            // Rich text is off on both labels, so markup tags in names or messages are shown
            // literally.
            var w = new Label(who); w.AddToClassList("lp-who"); w.enableRichText = false;
            row.Add(w);
            var s = new Label(say); s.AddToClassList("lp-say"); s.enableRichText = false;
            row.Add(s);
            return row;
        }
        void LupinScrollEnd()
        {
            // The scroll waits 30 ms so highValue already includes the newly added rows.
            _lpLines.schedule.Execute(() => { var sc = _lpLines.verticalScroller; sc.value = sc.highValue; }).ExecuteLater(30);
        }

        // ---- In-game memory probe — answer "how is it heavier during a long session?" with numbers, not a guess (v2.0.349) ----
        // Allocated · Reserved · Count by kind of loaded Unity objects · Large items · UI element count · Screen size.
        static string MB(long b) => (b / 1048576.0).ToString("0.0") + " MB";
        void OpenMemProbe()
        {
            OpenSheet("메모리 진단", "mem");
            // Registers this method as the sheet's reopen callback.
            _reopen = OpenMemProbe;
            var sec0 = new VisualElement(); sec0.AddToClassList("inv2-sec");
            var t0 = new Label("전체"); t0.AddToClassList("inv2-sec-t"); sec0.Add(t0);
            _sheetBody.Add(sec0);
            _sheetBody.Add(MemRow("할당", MB(UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong())));
            _sheetBody.Add(MemRow("예약", MB(UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong())));
            _sheetBody.Add(MemRow("C# 힙", MB(UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong()) + " / " + MB(UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong())));
            _sheetBody.Add(MemRow("그래픽 드라이버", MB(UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver())));
            var by = new Dictionary<string, long>();
            var cnt = new Dictionary<string, int>();
            var top = new List<KeyValuePair<string, long>>();
            // Sums runtime memory and counts objects per label; each object above 262144 bytes
            // (0.25 MB) is also added to the list of large items.
            void Tally<T>(string kind) where T : UnityEngine.Object
            {
                foreach (var o in Resources.FindObjectsOfTypeAll<T>())
                {
                    long b = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(o);
                    by[kind] = (by.TryGetValue(kind, out var v) ? v : 0) + b;
                    cnt[kind] = (cnt.TryGetValue(kind, out var c) ? c : 0) + 1;
                    if (b > 262144) top.Add(new KeyValuePair<string, long>(kind + " · " + o.name, b));
                }
            }
            // Texture and Mesh include their subclasses, so every loaded derived asset is counted
            // under its base label.
            Tally<Texture>("텍스처");
            Tally<Mesh>("메시");
            Tally<Font>("폰트");
            Tally<Material>("머티리얼");
            Tally<AudioClip>("소리");
            Tally<ScriptableObject>("설정 개체");
            var sec1 = new VisualElement(); sec1.AddToClassList("inv2-sec");
            var t1 = new Label("종류별"); t1.AddToClassList("inv2-sec-t"); sec1.Add(t1);
            _sheetBody.Add(sec1);
            // Kinds are listed from the largest total to the smallest.
            var order = new List<KeyValuePair<string, long>>(by);
            order.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var kv in order) _sheetBody.Add(MemRow(kv.Key + " (" + cnt[kv.Key] + "개)", MB(kv.Value)));
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (top.Count > 0)
            {
                var sec2 = new VisualElement(); sec2.AddToClassList("inv2-sec");
                var t2 = new Label("큰 것 (0.25MB 넘는 것)"); t2.AddToClassList("inv2-sec-t"); sec2.Add(t2);
                _sheetBody.Add(sec2);
                // At most 14 large items are listed; the rest are reduced to a single count line.
                for (int i = 0; i < Math.Min(14, top.Count); i++) _sheetBody.Add(MemRow(top[i].Key, MB(top[i].Value)));
                if (top.Count > 14) _sheetBody.Add(HintRow("그 밖 " + (top.Count - 14) + "개"));
            }
            {
                int n = 0;
                // Counts the root and all its descendants recursively, so the total includes _root
                // itself.
                void Count(VisualElement el) { n++; for (int i = 0; i < el.childCount; i++) Count(el[i]); }
                if (_root != null) Count(_root);
                var sec3 = new VisualElement(); sec3.AddToClassList("inv2-sec");
                var t3 = new Label("화면"); t3.AddToClassList("inv2-sec-t"); sec3.Add(t3);
                _sheetBody.Add(sec3);
                _sheetBody.Add(MemRow("UI 요소", n + "개"));
            }
            _sheetBody.Add(MemRow("화면 크기", Screen.width + " × " + Screen.height));
            _sheetBody.Add(HintRow("이 화면을 연 순간의 값입니다. 무거워 보일 때(상자를 여러 번 연 뒤 등) 열어서 캡처해 주세요."));
            // Unloading and collecting do not refresh this sheet; the figures change only when it
            // is opened again.
            var c = new Button(() => { Resources.UnloadUnusedAssets(); System.GC.Collect(); Sys("안 쓰는 것을 걷어냈습니다. 다시 열어 비교해 보세요."); });
            c.text = "안 쓰는 것 걷어내고 다시 재기"; c.AddToClassList("disp-look");
            _sheetBody.Add(c);
        }
        VisualElement MemRow(string k, string v)
        {
            var row = new VisualElement(); row.AddToClassList("mem-row");
            var a = new Label(k); a.AddToClassList("mem-k"); row.Add(a);
            var b = new Label(v); b.AddToClassList("mem-v"); row.Add(b);
            return row;
        }
        // -memsnap launch argument — records memory figures and snapshots automatically into <game folder>/memsnap (log.txt + .snap files).
        // The log also goes to the player log with a [memsnap] prefix. -memstep runs MemStep instead of the automatic A_idle → churn sequence.
        static bool MemSnapArg()
        {
            // Needs an exact "-memsnap" argument; a prefix or a different case doesn't match.
            foreach (var a in Environment.GetCommandLineArgs()) if (a == "-memsnap") return true;
            return false;
        }
        void MemSnapLog(string line)
        {
            // A failed file write is ignored, so the line still reaches the player log.
            try { File.AppendAllText(Path.Combine(_memSnapDir, "log.txt"), line + "\n"); } catch { }
            Debug.Log("[memsnap] " + line);
        }
        string MemSnapNow()
        {
            const long M = 1048576L;
            // Integer division truncates, so 1.9 MB is logged as 1MB.
            return "할당 " + (UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / M) + "MB · 예약 " + (UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / M)
                 + "MB · C# 힙 " + (UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / M) + "/" + (UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / M)
                 + "MB · 그래픽 " + (UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver() / M)
                 + "MB · 프로세스 " + (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / M) + "MB";
        }
        // The snapshot is taken asynchronously; the result is logged with its path.
        void MemSnapTake(string name, Action then)
        {
            // The snapshot file goes in the memsnap folder, named after the step.
            string path = Path.Combine(_memSnapDir, name + ".snap");
            MemSnapLog(name + " 찍는 중 — " + MemSnapNow());
            Unity.Profiling.Memory.MemoryProfiler.TakeSnapshot(path, (string p, bool ok) =>
            {
                MemSnapLog(name + (ok ? " 끝 → " + p : " **실패** (개발 빌드인가?)"));
                // The next step runs after the capture finishes, whether or not it succeeded, so a
                // chain of snapshots continues past failures.
                then?.Invoke();
            }, Unity.Profiling.Memory.CaptureFlags.ManagedObjects | Unity.Profiling.Memory.CaptureFlags.NativeObjects | Unity.Profiling.Memory.CaptureFlags.NativeAllocations | Unity.Profiling.Memory.CaptureFlags.NativeAllocationSites);
        }
        void MemSnapStart()
        {
            if (!MemSnapArg()) return;
            // The folder sits beside the game's data folder, in its parent directory.
            _memSnapDir = Path.Combine(Path.GetDirectoryName(Application.dataPath), "memsnap");
            // The log is emptied at the start of each run; errors creating the folder or file are
            // ignored.
            try { Directory.CreateDirectory(_memSnapDir); File.WriteAllText(Path.Combine(_memSnapDir, "log.txt"), ""); } catch { }
            MemSnapLog("시작 · 개발 빌드 " + Debug.isDebugBuild + " · 버전 2.0.349 · " + MemSnapNow());
            // Twelve readings are logged one second apart; k copies i so each delayed callback
            // logs its own second.
            for (int i = 1; i <= 12; i++) { int k = i; _root.schedule.Execute(() => MemSnapLog("  " + k + "초 · " + MemSnapNow())).ExecuteLater(k * 1000); }
            // With -memstep, MemStep runs after 15 s and the automatic sequence is skipped.
            foreach (var a in Environment.GetCommandLineArgs()) if (a == "-memstep") { _root.schedule.Execute(MemStep).ExecuteLater(15000); return; }
            // Otherwise an idle snapshot is taken at 20 s, after which MemSnapChurn continues.
            _root.schedule.Execute(() => MemSnapTake("A_idle", MemSnapChurn)).ExecuteLater(20000);
        }

        // 업데이트 받는 곳 — 메뉴의 "내려받는 곳 열기"와 같은 주소.
        static string UpdateUrl => TalleNo.Net.ChatClient.HttpUrl + "/download";
    }
}
