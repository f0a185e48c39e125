/*
 * Holds the per-window state of a UI Toolkit chat window component, plus static helpers for an
 * appraise animation. AppraiseFxTake and RerollFxTake let a network result be parked while that
 * effect runs. When the _gacha element carries the "apfx" class, they copy the result, the log
 * callback and a got flag into shared _ap fields and return true, so the caller holds back the
 * reward; otherwise they return false and the caller proceeds. AppraiseFxFail records a failure
 * only before any result has arrived. The easing, Catmull-Rom path and element-builder helpers are
 * static, and they touch only the parent element they are given.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---- appraise fx ----
        /// <summary>
        /// Counts as running only while _gacha exists and carries the "apfx" class. A null _gacha
        /// means not running, so every Take call below returns false.
        /// </summary>
        private bool AppraiseFxRunning => _gacha != null && _gacha.ClassListContains("apfx");

        /// <summary>Returns true if the running appraise fx took the result;
        /// the caller then defers the reward.</summary>
        private bool AppraiseFxTake(TalleNo.Net.AppraiseResult r,
                                   TalleNo.Net.AppraiseResult[] all, Action log)
        {
            if (!AppraiseFxRunning) return false;
            // Stores all four together, so code that later sees _apGot set also finds the matching
            // result, the full result list and the deferred log action.
            _apRes = r; _apAll = all; _apHold = log; _apGot = true;
            return true;
        }

        private bool RerollFxTake(TalleNo.Net.RerollResult r, Action log)
        {
            // Same gate as AppraiseFxTake: with no running effect, the reroll result is not
            // captured and the caller handles it directly.
            if (!AppraiseFxRunning) return false;
            // Repackages the reroll as an AppraiseResult with ok forced to true, so the shared
            // _apRes slot holds one type for both flows; only id, roll, top and tier are copied
            // across.
            _apRes = new TalleNo.Net.AppraiseResult {
                ok = true, id = r.id, roll = r.roll, top = r.top, tier = r.tier,
            };
            // A reroll brings no result list, so any list left from an earlier appraise is
            // cleared; the reroll's own r.before goes into _apBefore instead.
            _apAll = null;
            _apBefore = r.before;
            _apHold = log; _apGot = true;
            return true;
        }

        /// <summary>Marks a late failure while the frame is up.</summary>
        private void AppraiseFxFail()
        {
            // A failure counts only while the effect runs and nothing has been taken yet; once
            // _apGot is set, a later failure leaves the stored result in place.
            if (AppraiseFxRunning && !_apGot) _apFail = true;
        }

        /// <summary>
        /// Progress of t through a window that starts at a and lasts d, clamped to 0..1. Example:
        /// t=1.5, a=1, d=2 gives 0.25, and any t past a+d gives 1. d is expected to be positive.
        /// </summary>
        private static float ApK(float t, float a, float d) { return Mathf.Clamp01((t - a) / d); }
        /// <summary>
        /// Cubic ease-out, which starts fast and finishes slowly. Example: k=0.5 gives 1 - 0.5³ =
        /// 0.875.
        /// </summary>
        private static float ApOut(float k) { k = Mathf.Clamp01(k); return 1f - Mathf.Pow(1f - k, 3f); }
        /// <summary>
        /// Quartic ease-out, sharper than ApOut. Example: k=0.5 gives 1 - 0.0625 = 0.9375.
        /// </summary>
        private static float ApOut4(float k) { k = Mathf.Clamp01(k); return 1f - Mathf.Pow(1f - k, 4f); }
        private static float ApIO(float k) {
            k = Mathf.Clamp01(k);
            // Below the midpoint the curve is 4k³ (k=0.25 gives 0.0625), and above it the curve
            // mirrors that half. Both halves give 0.5 at k=0.5, so the curve is continuous.
            return k < 0.5f ? 4f * k * k * k : 1f - Mathf.Pow(-2f * k + 2f, 3f) / 2f;
        }
        private static float ApBack(float k) {
            k = Mathf.Clamp01(k);
            // Sets the overshoot strength. The formula gives 1 - (c+1) + c = 0 at k=0 and exactly
            // 1 at k=1, and it rises above 1 in between.
            const float c = 1.9f;
            // Example: k=0.8 gives 1 + 2.9×(-0.008) + 1.9×0.04 = 1.0528, past the target before it
            // settles back to 1.
            return 1f + (c + 1f) * Mathf.Pow(k - 1f, 3f) + c * Mathf.Pow(k - 1f, 2f);
        }
        private static Vector2 ApCatmull(float e) {
            Vector2[] pts = ApPath;
            int last = pts.Length - 1;
            // Capping just below last keeps i at most last-1, so pts[i+1] stays in range. e=1 maps
            // to s=7.9999 and lands on the end point. Example: e=0.5 gives s=4, i=4, t=0, which
            // returns ApPath[4] = (-30,-45).
            float s = Mathf.Min(last - 0.0001f, Mathf.Clamp01(e) * last);
            // i is the segment index and t the fraction within that segment. Example: e=0.3 gives
            // s=2.4, so i=2 and t≈0.4.
            int i = (int)s; float t = s - i;
            // The outer neighbours are clamped at both ends. The first and last segments therefore
            // reuse their end point as the missing control point instead of reading outside the
            // array.
            Vector2 p0 = pts[Mathf.Max(0, i - 1)], p1 = pts[i],
                    p2 = pts[i + 1], p3 = pts[Mathf.Min(last, i + 2)];
            // Uniform Catmull-Rom form: t=0 yields p1 and t=1 yields p2, so the curve passes
            // through every path point with smooth joins.
            return 0.5f * ((2f * p1) + (-p0 + p2) * t
                 + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t
                 + (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
        }
        /// <summary>
        /// Builds an absolutely positioned child that ignores pointer input, so effect layers
        /// stacked over the window never catch clicks. The class name may be left null.
        /// </summary>
        private static VisualElement ApBox(VisualElement parent, string cls = null) {
            VisualElement e = new VisualElement();
            e.style.position = Position.Absolute;
            e.pickingMode = PickingMode.Ignore;
            if (cls != null) e.AddToClassList(cls);
            parent.Add(e);
            return e;
        }
        /// <summary>
        /// Uses the same picking rule as ApBox, but the label stays in normal layout flow because
        /// no absolute position is set.
        /// </summary>
        private static Label ApLabel(VisualElement parent, string text, string cls) {
            Label l = new Label(text);
            l.AddToClassList(cls);
            l.pickingMode = PickingMode.Ignore;
            parent.Add(l);
            return l;
        }
        private static VisualElement ApArt(VisualElement parent, Texture2D t, string id, float size) {
            VisualElement e;
            // A loaded texture is shown as a background scaled with Contain, which fits it inside
            // the box and keeps its aspect ratio. Without a texture, an ItemArt element is built
            // from the id and size instead.
            if (t != null) {
                e = new VisualElement();
                e.style.backgroundImage = new StyleBackground(t);
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            } else {
                e = new ItemArt(id, size); // no asset yet -> ItemArt fallback
            }
            e.style.position = Position.Absolute;
            e.pickingMode = PickingMode.Ignore;
            // Both branches end with the same absolute, non-picking square of the given size, so
            // callers can treat either result alike.
            e.style.width = size; e.style.height = size;
            parent.Add(e);
            return e;
        }
        private static void ApSetArt(VisualElement v, string id) {
            // An ItemArt element is re-pointed by id whether or not a texture was found. A plain
            // element changes only when the texture exists; otherwise it keeps its previous image.
            Texture2D t = ItemArt.Tex(id);
            ItemArt ia = v as ItemArt;
            if (ia != null) ia.ItemId = id;
            else if (t != null) v.style.backgroundImage = new StyleBackground(t);
        }
        private static void ApBorderCol(VisualElement v, Color c) {
            // The chained assignment gives all four sides one colour in a single statement;
            // ApRadius below does the same for the four corners.
            v.style.borderTopColor = v.style.borderBottomColor =
                v.style.borderLeftColor = v.style.borderRightColor = c;
        }
        private static void ApRadius(VisualElement v, float r) {
            v.style.borderTopLeftRadius = v.style.borderTopRightRadius =
                v.style.borderBottomLeftRadius = v.style.borderBottomRightRadius = r;
        }
        /// <summary>
        /// Values under 10 keep at most one decimal and larger ones are rounded to whole numbers.
        /// Examples: 3.4 gives "3.4", 5.0 gives "5" and 42.6 gives "43".
        /// </summary>
        private static string ApPct(float v) {
            return v < 10f ? v.ToString("0.#") : Mathf.Round(v).ToString("0");
        }

        // ---- ascend ----
        private bool _ascQuiet;

        private const float BagFxIcon = 16f;
        private const float BagFxDur = 0.8f;
        private const float BagFxGap = 0.12f;
        private IVisualElementScheduledItem _bagBumpJob;

        private const float SkinPad = 8f;
        private const bool LegacySkinDeco = false;
        private const float PeekOverlap = 1f;
        private VisualElement _reelStage;
        private VisualElement _reelChestEl, _reelBigItem, _reelBigGlow, _reelChestGlow;
        private FxCanvas _reelBack, _reelFront;
        private string _reelChestId;
        private bool _reelOpened;
        private Color _reelRevCol;
        private TalleNo.Core.Rarity _reelRevRar;
        private IVisualElementScheduledItem _reelSceneJob;
        private const float ReelOpenAt = 0.8f;

        private int _codexTab;
        private VisualElement _robAlert;
        private Label _robAlertT;
        private Button _robAlertB;
        private IVisualElementScheduledItem _robAlertJob;
        private int _dispMin;
        private const string CartsTitle = "광차 둘러보기";
        private IVisualElementScheduledItem _dispCdJob;
        private int _dispTab;
        private float _cartsGotAt;
        private bool _cartsFresh;
        private bool _cartsRetry;
        private int _dgTab;
        private int _wdSun;
        private EnhFx _enhFx;
        private bool _enhCharging;
        private VisualElement _enhDim;
        private VisualElement _enhHeroRef;
        private float _enhDimUntil;
        private float _enhDimA;
        private VisualElement _enhStamp;
        private Action _enhSkip;
        private bool _enhGuard;
        private bool _enhGuardLoaded;

        /// <summary>
        /// Static texture fields such as these are shared by every ChatWindowUI instance rather
        /// than held per window.
        /// </summary>
        private static Texture2D _ffVig, _ffTop;

        private int _fontOffScans;
        private Action _forgeHold;
        private string _forgeReward;
        private bool _forgeBurst;
        private bool _forgeGot;
        private int _forgeTier;
        private string _forgeSub;
        private string _forgeBurstCap;
        private Action _fuseHold;
        private string _fuseReward;
        private int _fuseTier;
        private bool _fuseGot;
        private bool _fuseBurst;
        private bool _fuseQuiet;
        private List<TalleNo.Net.FuseAgg> _fuseGroups;
        private static Texture2D _fxSoft;
        private static Texture2D _fxVig;
        private TalleNo.Net.GoldChestResult _gcOpen;
        private TalleNo.Net.GoldChestResult _gcDouble;
        private TalleNo.Net.GoldChestResult _gcTake;

        private Label _hdrLv, _hdrFloor;
        private Label _noticeGain, _noticeXp;
        private Label _roomName;
        private IVisualElementScheduledItem _gainJob;
        private UnityEngine.UIElements.VisualElement _hdrAvatar;

        private VisualElement _growLayer;
        private IVisualElementScheduledItem _growPump;
        private float _growBusyUntil;
        private float _lvHoldLabelUntil;
        private float _lvHoldBarUntil;

        private static Texture2D _zfxVig;

        // ---- guild ----
        private GuildInfo _guild;
        private GuildMe _gme;
        private GListRow[] _glist;
        private string _lastGuildSender;
        private VisualElement _guildDot;
        /// <summary>
        /// Sixteen emblems, the cells of EmblemPicker.
        /// </summary>
        private const int EmblemCount = 16;
        /// <summary>
        /// 86,400,000 ms equals 24 hours (24 × 60 × 60 × 1000), and AlertMax sits beside it as a
        /// count limit of 800.
        /// </summary>
        private const long AlertKeepMs = 86400000L;
        private const int AlertMax = 800;
        private bool _alertDirty;
        private string _alertKey;
        private VisualElement _notifyBox;

        private GRaidPacket _graid;
        private int _raidSel;
        private static Texture2D _hotRampV;
        private static Texture2D _hotRampH;
        private bool _hotHold;
        private Label _hotPill;
        private IVisualElementScheduledItem _hotPillJob;

        // ---- lotto ----
        private TalleNo.Net.LottoView _lotto;
        private bool _lottoRedraw;
        private const string PrefLottoNoPop = "talleno.lotto.nopop";
        private VisualElement _lottoOver;

        private bool _lupinOn;
        private VisualElement _lp;
        private VisualElement _lpMain;
        private VisualElement _lpRoot;
        private ScrollView _lpLines;
        private const int LupinKeep = 40;
        private Label _lpGold;
        private Button _lpFloor;
        private Button _lpCart;
        private Button _lpRob;
        private TextField _lpInput;
        private IVisualElementScheduledItem _lpTick;
        /// <summary>
        /// Null means no stop info is set; otherwise three strings are held together as one value.
        /// </summary>
        private (string, string, string)? _lpStopInfo;
        private VisualElement _lpStopEl;
        private bool _lpSendWanted;
        private bool _lpClearWanted;

        private string _memSnapDir;
        private bool _historyMode;
        private string _robNotified;
        private int _previewKind;
        private NoteRow[] _notes;
        private const string PrefNotesSeen = "talleno.notes.seen";

        private int _petTab;
        private Action<HatchResult> _hatchHold;
        private Action _hatchFail;
        private string _feedOre;
        private int _feedN;
        private Action<PetFuseResult> _petFuseHold;
        private Action _petFuseAbort;
        private VisualElement _pick3, _pick3Dim;
        private VisualElement[] _pick3Cards;
        private string[] _pick3Cands;
        private bool _pick3Done, _pick3Sent;
        private bool _pick3Intro;
        private Action _pick3IntroSkip;
        private bool _pick3Ready, _pick3AllUp;
        private int _pick3Flipped;
        private Label _pick3Cap, _pick3Sub, _pick3Hint;
        private Button _pick3Ok;
        private Rect _qfxRect; private bool _qfxCell;
        // ---- raid ----
        private RaidView _raid;
        private VisualElement _raidRow, _raidRowFill;
        private Label _raidRowPct;
        /// <summary>
        /// Unlike the lowercase dotted preference keys above, PrefRank and PrefTut end in a dot,
        /// ready to take a suffix, so each forms a key prefix rather than a whole key.
        /// </summary>
        private const string PrefRank = "TalleNo.RankSeen.";

        // ---- refine ----
        private int _refTab;
        private string _refId;
        private bool _refFxOk;
        private int _refFxStar;
        private string _refFxId;
        private bool _refBusy;
        private IVisualElementScheduledItem _refTick;
        private int _bannerFloor;

        // ---------------- tutorial ----------------
        private static Texture2D _grass;
        private VisualElement _tut;
        private int _tutStep;
        private IVisualElementScheduledItem _tutJob;
        private bool _tutPending;
        private bool _tutChestSeen; private bool _reelNearMiss;
        private bool _tutEnhDone;
        private bool _tutReplay;
        private const string PrefTut = "TalleNo.TutorialDone.";

        private const float TickWatchingSeconds = 10f;
        private const float TickHiddenSeconds = 30f;
        private const int MaxLogRows = 120;

        private float _sinceTick;
        private float _sinceProg;
        private float _sinceStatus;
        private Action _reopen;
        private bool _tokenPending;

        private VisualElement _root;
        private ScrollView _log;
        private Label _noticeLine;
        private Label _statGold, _statPrism, _statRate, _statRateK, _budgetText, _budgetK;
        private VisualElement _noticeBody, _budgetFill;
        private VisualElement _scrim, _sheet;
        private VisualElement _login;
        private TextField _loginUser, _loginPw, _loginJoin;
        private Button _loginNew;
        private Label _loginVer, _loginSrv;
        private VisualElement _loginDot;
        private bool _joinOpen;
        private Label _noticeEff, _noticeGold, _noticeGoldU, _noticePrismN;
        private VisualElement _noticePrism, _noticeBarFill;
        private Icon _fuelIcon;
        private Label _loginMsg;
        private Button _loginGo;
        private bool _loggedIn;
        private int _online;
        private const string PrefUser = "talleno.chat.user";
        private const string PrefJoin = "talleno.chat.join";
        private const string PrefToken = "talleno.chat.token";

        private const string PrefNotifyMin = "talleno.notify.min";

        private const string PrefSimple = "talleno.simple";

        private Label _sheetTitle;
        private ScrollView _sheetBody;
        private TextField _input;
        private MinerAvatar _miner;
        private Button _send;
        private Button _segTalk, _segLog;
        private Label _roomSub;
        private string _lastTalkSender;
        private Tip _tip;
        private bool _painted;
        private bool _revealed;
        private int _framesSincePaint;
        private bool _lowFps;
        private VisualElement _jumpWrap;
        private Button _jump;
        private float _contentH;
        private string _lastTalkDate;       // yyyyMMdd of the last rendered day
        private Msg[] _pendingLog;
        private string _pendingUid;
        private string _pendingWelcome;
        private bool _reopenAfterReel, _reopenAfterFx;
        private int _peekSeq;
        private bool _updating; private float _webUpdAt; private bool _frozen;
        private VisualElement _freeze;
        private string _updVer;
        private string[] _updChain;
        private bool _updStarted;
        private bool _inMaintenance;
        // ---- profile view ----
        private int _profileOnline;
        private InspectPet[] _profilePets;
        private int _profPetTab;
        private int _profileAvatar;
        private bool _profileSp;
        private string _profileTitle;
        private int _profileTier;
        private InspectStats _profileStats;
        private string _profileName;
        private VisualElement _attachChip;
        // ---- quest ----
        private int _questTab;

        private int _dgSel;
        private Action _dgSkip;
        private float _dgPunch;
        private VisualElement _questDot, _bagDot, _dispDot;

        // ---------------- sheet ----------------

        private string _sheetTitleText;
        private bool _goingBack;
        private Button _sheetBack;
        private string _sheetKey;
        private bool _clearWanted;
        private bool _sendWanted;
        private EquipSlot _enhSlot;
        private string _holdKey;
        private Action _holdAct;
        private bool _holdOn;
        private IVisualElementScheduledItem _hold;
        private int _armScrolls;
        private int _shopFilter;
        private MkPacket _mk;
        private bool _mkSellTab;
        private bool _mkChart;
        private int _priceSpan;
        private IVisualElementScheduledItem _tkClock;
        private VisualElement _bagPane, _sheetTool;
        private int _bagFilter;
        private int _bagSort;
        private bool _combRecomb;
        private FuseEquipAllResult _fuseAllLast;
        private static Texture2D _fadeUpTex;

        // ---------------- compare popup ----------------

        private VisualElement _cmpPop, _itemPop;
        private VisualElement _popBlock;
        private VisualElement _detailPop;
        private VisualElement _reel;
        private VisualElement _reelStrip, _reelGhost;
        private VisualElement _reelFrame, _reelLine;
        private Pointer _reelPtrTop, _reelPtrBot;
        private Glow _reelGlow;
        private Label _reelCap, _reelRar;
        private int _reelJack;
        private IVisualElementScheduledItem _reelJob;
        private VisualElement _reelBig;
        /// <summary>
        /// The reel constants are linked. ReelStep is ReelCellW plus a 6-pixel gap between
        /// neighbouring cells, and ReelHalf is exactly half of ReelCellW.
        /// </summary>
        private const float ReelCellW = 60f;
        private const float ReelStep = 66f;
        private const float ReelHalf = 30f;
        private const float ReelMarkOff = 168.5f;
        private const float ReelSpeed = 1300f;
        private bool _reelSkip;
        private float _reelTickAt;

        private VisualElement _toast;
        private Action _afterToast;

        private VisualElement _roulette;

        private VisualElement _wow, _wowRays;
        private IVisualElementScheduledItem _wowJob;
        private int[] _chCounts;
        private WhoInfo[] _onlineInfo;
        private int _statTab;
        private Packet _rank;
        private const string DonateUrl = "https://ctee.kr/place/example/membership";
    }
}
