/*
 * Shows a modal IMGUI window where the local player picks one artifact from a chest offer or a
 * rainbow slot-machine roll. Offers enter through the static Show, ShowOffer or ShowRainbow entry
 * points. They are queued per chest id on one lazily created, scene-surviving instance, and Update
 * opens them one at a time. A click submits the chosen token through ArtifactChoiceService. On a
 * non-host client the view is then parked until HandleReply accepts it, re-queues it, or drops it.
 * All queued state is tied to a snapshot of the local client, host and Steam identity, and the
 * queue is wiped when any of those change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    /// <summary>
    /// Singleton component that owns the queue, the open view and the input lock. The static API
    /// creates it on first use, and OnDestroy clears the static reference.
    /// </summary>
    internal sealed class ArtifactChoiceOverlay : MonoBehaviour
    {
        /// <summary>
        /// Shared instance reached by the static methods; it is null until the first offer arrives.
        /// </summary>
        private static ArtifactChoiceOverlay instance;
        /// <summary>
        /// Views not yet shown, in arrival order; Enqueue keeps at most one per chest id.
        /// </summary>
        private readonly Queue<View> waiting = new Queue<View>();
        /// <summary>
        /// Views already submitted by a non-host client, keyed by chest id, kept so a host
        /// rejection can reopen the same offer.
        /// </summary>
        private readonly Dictionary<int, View> awaitingReply = new Dictionary<int, View>();
        /// <summary>
        /// Chest id of the open view; it only means something while choices is non-null.
        /// </summary>
        private int chestId;
        private Powerup[] choices;
        /// <summary>
        /// True while this overlay holds the UI input lock; it keeps Acquire and Release paired.
        /// </summary>
        private bool inputCaptured;
        /// <summary>
        /// The client, player, host and Steam id below form the identity snapshot that OwnsView
        /// compares against each frame.
        /// </summary>
        private LocalClient ownerClient;
        private int ownerPlayer;
        private ulong ownerSteam;
        private ulong ownerHost;
        private View current;
        private GUIStyle titleStyle;
        private GUIStyle nameStyle;
        private GUIStyle bodyStyle;
        private GUIStyle tierStyle;
        private Vector2 compactScroll;
        private bool mythical;
        private int rainbowCost;
        private int rainbowWallet;
        /// <summary>
        /// Every known powerup, used only to fill the spinning reels. It is null on replays, which
        /// skip the reel animation.
        /// </summary>
        private Powerup[] reelPool;
        /// <summary>
        /// Unscaled time at which the reels started; -1 when no spin is running.
        /// </summary>
        private float rainbowStarted = -1f;
        private bool rainbowMode;
        /// <summary>
        /// Raw offer ids for the open view, one per slot. A negative value is the bitwise
        /// complement of a powerup id and marks that slot as mythical.
        /// </summary>
        private int[] rainbowTokens;
        private RainbowSlotAudio slotAudio;
        private const string InputOwner = "artifact-choice";

        /// <summary>
        /// One queued offer, carried unchanged from enqueue to display and, on clients, into
        /// awaitingReply.
        /// </summary>
        private sealed class View
        {
            internal int Id;
            internal int Cost;
            internal int Wallet;
            internal Powerup[] Choices;
            internal int[] Tokens;
            internal bool Mythical;
            internal bool Rainbow;
            /// <summary>
            /// Set when a rejected rainbow view is shown again, so the reels are not spun a second
            /// time.
            /// </summary>
            internal bool Replay;
        }

        /// <summary>
        /// True only while an offer is open and input is captured, so a dead local player hides the
        /// window without discarding the offer.
        /// </summary>
        internal static bool Visible
        {
            get
            {
                return instance != null && instance.inputCaptured && instance.choices != null && instance.choices.Length > 0;
            }
        }

        /// <summary>
        /// Queues a rainbow roll. Each id is mapped back to a powerup by undoing the complement, so
        /// ~5 and 5 both show powerup 5, while the signed ids are kept as tokens for submission and
        /// match counting.
        /// </summary>
        internal static void ShowRainbow(int id, int[] ids, int cost, int wallet)
        {
            if (instance == null)
            {
                GameObject host = new GameObject("Muck Replayable Artifact Choice");
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<ArtifactChoiceOverlay>();
            }
            instance.Enqueue(new View { Id = id, Choices = ids.Select(value => ItemManager.Instance.allPowerups[value < 0 ? ~value : value]).ToArray(), Tokens = ids, Rainbow = true, Cost = cost, Wallet = wallet });
        }

        /// <summary>
        /// Builds an offer from a chest using the local client id, or -1 with no client, and flags
        /// it mythical when the chest is mythical.
        /// </summary>
        internal static void Show(LootContainerInteract chest)
        {
            if (chest == null || ItemManager.Instance == null)
            {
                return;
            }
            int client = LocalClient.instance != null ? LocalClient.instance.myId : -1;
            ShowOffer(chest.GetId(), ArtifactChoiceService.GenerateChoices(chest, client), MythicalArtifactService.IsMythicalChest(chest));
        }

        /// <summary>
        /// Rejects the whole offer if any id, after undoing the complement, does not resolve to a
        /// loaded powerup. No partial card set is ever shown. The ids are cloned so later changes
        /// by the caller cannot alter the tokens.
        /// </summary>
        internal static void ShowOffer(int chestId, int[] ids, bool isMythical)
        {
            if (ids == null || ids.Length == 0 || ItemManager.Instance?.allPowerups == null)
            {
                return;
            }
            Dictionary<int, Powerup> powerups = ItemManager.Instance.allPowerups;
            List<Powerup> offered = new List<Powerup>(Mathf.Min(3, ids.Length));
            foreach (int id in ids)
            {
                Powerup powerup;
                if (!powerups.TryGetValue(id < 0 ? ~id : id, out powerup) || powerup == null)
                {
                    return;
                }
                offered.Add(powerup);
            }
            if (instance == null)
            {
                GameObject host = new GameObject("Muck Replayable Artifact Choice");
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<ArtifactChoiceOverlay>();
            }
            instance.Enqueue(new View
            {
                Id = chestId,
                Choices = offered.ToArray(),
                Tokens = (int[])ids.Clone(),
                Mythical = isMythical
            });
        }

        /// <summary>
        /// Settles a parked client submission. Status 0 means accepted, 1 means rejected and the
        /// same view is reopened as a replay, and any other value means the offer expired. Unknown
        /// chest ids are ignored.
        /// </summary>
        internal static void HandleReply(int chestId, int status)
        {
            if (instance == null || !instance.awaitingReply.TryGetValue(chestId, out View view))
            {
                return;
            }
            instance.awaitingReply.Remove(chestId);
            if (status == 0)
            {
                return;
            }
            if (status == 1)
            {
                ReforgedRuntime.Instance?.Notify(LocalizationService.CurrentCode == "ko" ? "호스트가 선택을 거절했습니다. 다른 유물을 선택하세요." : "The host rejected that choice; please choose again.", 4f);
                view.Replay = true;
                instance.Enqueue(view);
            }
            else
            {
                ReforgedRuntime.Instance?.Notify(LocalizationService.CurrentCode == "ko" ? "이 유물 제안은 더 이상 유효하지 않습니다." : "This artifact offer is no longer available.", 4f);
            }
        }

        /// <summary>
        /// Drops every queued and parked view and closes the window. Clearing ownerClient makes the
        /// next Enqueue take a fresh identity snapshot.
        /// </summary>
        internal static void Reset()
        {
            if (instance == null)
            {
                return;
            }
            instance.waiting.Clear();
            instance.awaitingReply.Clear();
            instance.Close();
            instance.ownerClient = null;
        }

        /// <summary>
        /// The snapshot matches only if the client object is the same reference and its player id,
        /// server host and the current Steam id are all unchanged. A reconnect or a new session
        /// therefore counts as a different owner.
        /// </summary>
        private bool OwnsView()
        {
            return ownerClient != null
                && ReferenceEquals(ownerClient, LocalClient.instance)
                && ownerPlayer == ownerClient.myId
                && ownerHost == (ulong)ownerClient.serverHost.Value
                && ownerSteam == (ulong)((long?)SteamManager.Instance?.PlayerSteamId.Value ?? 0L);
        }

        /// <summary>
        /// A view arriving under a new identity first discards all state from the old session, then
        /// records the new identity.
        /// </summary>
        private void Enqueue(View view)
        {
            if (!OwnsView())
            {
                waiting.Clear();
                awaitingReply.Clear();
                Close();
                ownerClient = LocalClient.instance;
                ownerPlayer = ownerClient?.myId ?? -1;
                ownerHost = (ulong)((long?)ownerClient?.serverHost.Value ?? 0L);
                ownerSteam = (ulong)((long?)SteamManager.Instance?.PlayerSteamId.Value ?? 0L);
            }
            // Duplicate guard: an offer is ignored if its chest is open, queued or awaiting a host
            // reply. Because && binds tighter than ||, the chestId test only applies while a view
            // is open.
            if (choices != null && chestId == view.Id || waiting.Any(value => value.Id == view.Id) || awaitingReply.ContainsKey(view.Id))
            {
                return;
            }
            waiting.Enqueue(view);
            ShowNext();
        }

        /// <summary>
        /// Opens the next queued view only when no view is open and the identity still matches. It
        /// is called from Enqueue and again every frame in Update.
        /// </summary>
        private void ShowNext()
        {
            if (choices != null || waiting.Count == 0 || !OwnsView())
            {
                return;
            }
            View view = waiting.Dequeue();
            // Open resets the rainbow fields, so the view's tokens and rainbow flag must be
            // assigned after it, not before.
            Open(view.Id, view.Choices, view.Mythical);
            current = view;
            rainbowTokens = view.Tokens;
            rainbowMode = view.Rainbow;
            if (!view.Rainbow)
            {
                return;
            }
            rainbowCost = view.Cost;
            rainbowWallet = view.Wallet;
            if (view.Replay)
            {
                // Backdating the start by 1000 seconds puts every reel past its stop time and the
                // 6.45 second unlock, so a replayed roll shows its cards at once.
                rainbowStarted = Time.unscaledTime - 1000f;
                reelPool = null;
                return;
            }
            rainbowStarted = Time.unscaledTime;
            slotAudio = GetComponent<RainbowSlotAudio>() ?? gameObject.AddComponent<RainbowSlotAudio>();
            slotAudio.Begin();
            reelPool = ItemManager.Instance.allPowerups.Values.Where(value => value != null).ToArray();
        }

        /// <summary>
        /// Input is never captured for a dead local player; the inputCaptured check stops a second
        /// Acquire on the same owner.
        /// </summary>
        private void CaptureInput()
        {
            if (!RainbowChestService.LocalAlive || inputCaptured)
            {
                return;
            }
            inputCaptured = true;
            // The overlay blocker is switched with this fixed id both here and in ReleaseInput.
            UiOverlayInputBlocker.SetBlocked(925111, true);
            UiInputLock.Acquire(InputOwner);
        }

        /// <summary>
        /// The overlay blocker is always cleared, but the named lock is only released if this
        /// overlay acquired it.
        /// </summary>
        private void ReleaseInput()
        {
            UiOverlayInputBlocker.SetBlocked(925111, false);
            if (!inputCaptured)
            {
                return;
            }
            inputCaptured = false;
            UiInputLock.Release(InputOwner);
        }

        /// <summary>
        /// Accepts one to five non-null powerups. Anything else leaves the overlay closed.
        /// </summary>
        private void Open(int id, Powerup[] offered, bool isMythical)
        {
            if (offered == null || offered.Length == 0 || offered.Length > 5 || offered.Any(powerup => powerup == null))
            {
                return;
            }
            chestId = id;
            slotAudio?.End();
            choices = offered;
            rainbowTokens = null;
            mythical = isMythical;
            rainbowStarted = -1f;
            rainbowMode = false;
            compactScroll = Vector2.zero;
            CaptureInput();
        }

        /// <summary>
        /// Runs every frame. A lost game manager or identity resets everything. A dead player only
        /// releases input and audio, so the same offer returns when the player is alive again.
        /// While a view is open, input is re-captured and player input is switched off each frame.
        /// </summary>
        private void Update()
        {
            if (GameManager.instance == null || !OwnsView())
            {
                Reset();
                return;
            }
            if (!RainbowChestService.LocalAlive)
            {
                ReleaseInput();
                slotAudio?.End();
                return;
            }
            ShowNext();
            if (choices == null)
            {
                return;
            }
            CaptureInput();
            if (PlayerInput.Instance != null)
            {
                PlayerInput.Instance.active = false;
            }
        }

        /// <summary>
        /// Draws the centered window. Its size is the screen minus 24px, clamped to 220 to 1280
        /// wide and 190 to 690 tall; a 1920x1080 screen gives 1280x690. Rainbow views add a
        /// paid-gold bar and a status line, which pushes the cards down from 92 to 140.
        /// </summary>
        private void OnGUI()
        {
            if (!Visible || !RainbowChestService.LocalAlive || choices == null || choices.Length == 0)
            {
                return;
            }
            Powerup[] offered = choices;
            LocalizationService.ApplyGuiFont();
            ReforgedGuiTheme.Ensure();
            EnsureStyles();
            GUI.depth = -2000;
            ReforgedGuiTheme.DrawDim();
            float width = Mathf.Min(Mathf.Max(220f, Screen.width - 24f), 1280f);
            float height = Mathf.Min(Mathf.Max(190f, Screen.height - 24f), 690f);
            Rect window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.Box(window, GUIContent.none, ReforgedGuiTheme.Window);
            bool rainbow = rainbowMode;
            float reelsElapsed = rainbowStarted >= 0f ? Time.unscaledTime - rainbowStarted : -1f;
            float cardTop = rainbow ? 140f : 92f;
            float contentWidth = window.width - 40f;
            GUI.Label(new Rect(window.x + 24f, window.y + 18f, window.width - 48f, 44f), rainbow ? LocalizationService.TranslateRuntime("RAINBOW CHEST") : Header(), titleStyle);
            if (rainbow)
            {
                RainbowSlotPresentation.Lamps(window, reelsElapsed);
                string paid = LocalizationService.CurrentCode == "ko"
                    ? "지불한 금  " + rainbowCost.ToString("N0")
                    : "PAID  " + rainbowCost.ToString("N0") + " GOLD";
                GUI.Box(new Rect(window.x + 22f, window.y + 65f, contentWidth - 4f, 34f), GUIContent.none);
                GUI.Label(new Rect(window.x + 28f, window.y + 69f, contentWidth - 16f, 28f), paid, nameStyle);
                // The status shows gold left as wallet minus cost only after 6.45 seconds, the
                // same time at which the claim buttons are enabled.
                string status = reelsElapsed < 6.45f
                    ? "Reels slowing down..."
                    : "GOLD LEFT  " + (rainbowWallet - rainbowCost).ToString("N0") + "  •  CHOOSE ONE ARTIFACT";
                if (LocalizationService.CurrentCode == "ko")
                {
                    status = reelsElapsed < 6.45f
                        ? "회전판이 멈추는 중..."
                        : "남은 금  " + (rainbowWallet - rainbowCost).ToString("N0") + "  •  유물 하나를 선택하세요";
                }
                GUI.Label(new Rect(window.x + 24f, window.y + 106f, contentWidth - 8f, 30f), status, bodyStyle);
            }
            else
            {
                GUI.Label(new Rect(window.x + 24f, window.y + 59f, window.width - 48f, 26f), Subtitle(), bodyStyle);
            }
            const float gap = 14f;
            // Falls back to a vertical scroll list when the window is under 1150px wide with four
            // or five cards, under 760px otherwise, or under 430px tall.
            if (window.width < (offered.Length > 3 ? 1150f : 760f) || window.height < 430f)
            {
                Rect scrollport = new Rect(window.x + 20f, window.y + cardTop, contentWidth, Mathf.Max(70f, window.height - cardTop - 20f));
                const float cardHeight = 260f;
                // Content height is 260 per card plus 14 per gap; three cards give 3*260+2*14 =
                // 808.
                Rect content = new Rect(0f, 0f, Mathf.Max(180f, scrollport.width - 18f), cardHeight * offered.Length + gap * Mathf.Max(0, offered.Length - 1));
                compactScroll = GUI.BeginScrollView(scrollport, compactScroll, content);
                for (int index = 0; index < offered.Length; index++)
                {
                    DrawCard(new Rect(0f, index * (cardHeight + gap), content.width, cardHeight), offered[index], index);
                    // A click inside DrawCard closes the view and clears choices. Drawing stops
                    // there, but the scroll view is still ended to keep GUI begin/end calls
                    // balanced.
                    if (choices == null)
                    {
                        GUI.EndScrollView();
                        return;
                    }
                }
                GUI.EndScrollView();
            }
            else
            {
                // Cards share the row equally. In a 1280px window, contentWidth is 1240, so three
                // cards are (1240-28)/3 = 404px wide each.
                float cardWidth = (contentWidth - gap * (offered.Length - 1)) / offered.Length;
                for (int index = 0; index < offered.Length; index++)
                {
                    Rect card = new Rect(window.x + 20f + index * (cardWidth + gap), window.y + cardTop, cardWidth, window.height - cardTop - 20f);
                    DrawCard(card, offered[index], index);
                    if (choices == null)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one card and handles its claim button. A slot is mythical if the whole offer is,
        /// or if its token is negative.
        /// </summary>
        private void DrawCard(Rect card, Powerup powerup, int slot)
        {
            bool isMythical = mythical || rainbowTokens != null && rainbowTokens[slot] < 0;
            // Counts slots with an identical signed token, so a mythical and a normal copy of the
            // same powerup do not count as a match.
            int rainbowMatches = rainbowMode && rainbowTokens != null
                ? rainbowTokens.Count(token => token == rainbowTokens[slot])
                : 1;
            // The bonus from the match reward is capped by the stacks the player can still gain.
            // Non-rainbow cards use 1 before the cap.
            int rainbowBonus = Mathf.Min(rainbowMode ? RainbowChestRules.MatchReward(rainbowMatches) : 1, ArtifactChoiceService.RemainingStacks(powerup.id, LocalClient.instance?.myId ?? -1, isMythical));
            float reelsElapsed = Time.unscaledTime - rainbowStarted;
            // Each slot keeps spinning until its own stop time plus 0.35 seconds. Slots therefore
            // settle one after another, and replays skip this step because reelPool is null.
            if (rainbowMode && reelsElapsed < RainbowSlotPresentation.StopTime(slot) + 0.35f && reelPool != null && reelPool.Length > 0)
            {
                RainbowSlotPresentation.Reel(card, reelPool, powerup, slot, reelsElapsed, false, bodyStyle);
                return;
            }
            Color outline = isMythical ? new Color(1f, 0.025f, 0.025f, 1f) : powerup.GetOutlineColor();
            // The frame is tinted by mixing 35% of the outline color with 65% white. The mythical
            // red (1, 0.025, 0.025) becomes about (1, 0.66, 0.66).
            ReforgedGuiTheme.DrawCard(card, new Color(outline.r * 0.35f + 0.65f, outline.g * 0.35f + 0.65f, outline.b * 0.35f + 0.65f, 1f));
            if (isMythical)
            {
                Color red = new Color(1f, 0.02f, 0.02f, 1f);
                ReforgedGuiTheme.DrawAccent(new Rect(card.x, card.y, card.width, 5f), red);
                ReforgedGuiTheme.DrawAccent(new Rect(card.x, card.yMax - 5f, card.width, 5f), red);
                ReforgedGuiTheme.DrawAccent(new Rect(card.x, card.y, 5f, card.height), red);
                ReforgedGuiTheme.DrawAccent(new Rect(card.xMax - 5f, card.y, 5f, card.height), red);
            }
            // Scroll-list cards are 260px tall, so they always use the compact layout. Full-height
            // cards in a 690px window are 578px tall, or 530px for rainbow views.
            bool compactCard = card.height < 430f;
            float headerHeight = compactCard ? 20f : 24f;
            GUI.Label(new Rect(card.x + 12f, card.y + 7f, card.width - 24f, headerHeight), (isMythical ? (LocalizationService.CurrentCode == "ko" ? "신화" : "MYTHICAL") : TierName(powerup.tier)) + (rainbowMatches > 1 ? (LocalizationService.CurrentCode == "ko" ? string.Format(" · {0}칸 일치 → +{1}", rainbowMatches, rainbowBonus) : string.Format(" · {0} MATCH → +{1}", rainbowMatches, rainbowBonus)) : ""), tierStyle);
            // A 260px compact card gets max(48, 0.19*260 = 49.4) = 49.4px. A 578px card would get
            // 121px, which is clamped to 116.
            float iconSize = compactCard ? Mathf.Clamp(card.height * 0.19f, 48f, 72f) : Mathf.Clamp(card.height * 0.21f, 76f, 116f);
            Rect iconRect = new Rect(card.x + (card.width - iconSize) * 0.5f, card.y + (compactCard ? 29f : 36f), iconSize, iconSize);
            ReforgedGuiTheme.DrawCard(new Rect(iconRect.x - 7f, iconRect.y - 7f, iconRect.width + 14f, iconRect.height + 14f));
            // A dedicated mythical texture is preferred. Without one, the normal sprite is drawn
            // inside a red and gold frame.
            Texture2D mythicalIcon = isMythical ? MythicalArtifactService.GetIcon(powerup.name) : null;
            if (mythicalIcon != null)
            {
                GUI.DrawTexture(iconRect, mythicalIcon, ScaleMode.ScaleToFit);
            }
            else if (isMythical)
            {
                DrawMythicalSprite(powerup.sprite, iconRect);
            }
            else
            {
                DrawSprite(powerup.sprite, iconRect);
            }
            float nameTop = iconRect.yMax + (compactCard ? 4f : 7f);
            float nameHeight = compactCard ? 34f : 48f;
            GUI.Label(new Rect(card.x + 12f, nameTop, card.width - 24f, nameHeight), isMythical ? MythicalArtifactService.DisplayName(powerup.name) : ArtifactEffectFormatter.DisplayName(powerup.name), nameStyle);
            int stacks = ArtifactChoiceService.CurrentStacks(powerup.id);
            int mythicalStacks = isMythical ? MythicalArtifactService.Count(powerup.id) : 0;
            float stackTop = nameTop + nameHeight + (compactCard ? 1f : 1f);
            float stackHeight = compactCard ? 28f : 46f;
            GUI.Label(new Rect(card.x + 16f, stackTop, card.width - 32f, stackHeight), isMythical ? MythicalStackLine(powerup.name, mythicalStacks, rainbowBonus) : StackLine(stacks, rainbowBonus), bodyStyle);
            float detailTop = stackTop + (compactCard ? 28f : 44f);
            string detail = KoreanContentLocalization.ArtifactEffectSummary(ArtifactEffectFormatter.Describe(powerup.name, stacks, rainbowBonus));
            if (isMythical)
            {
                detail = MythicalArtifactService.DescriptionForStacks(powerup.name, mythicalStacks, rainbowBonus);
            }
            float buttonTop = card.yMax - (compactCard ? 46f : 54f);
            // The description uses its full text height, but is cut to the space above the button,
            // never less than 20px.
            float detailHeight = Mathf.Min(bodyStyle.CalcHeight(new GUIContent(detail), card.width - 32f), Mathf.Max(20f, buttonTop - detailTop - 8f));
            GUI.Label(new Rect(card.x + 16f, detailTop, card.width - 32f, detailHeight), detail, bodyStyle);
            float buttonHeight = compactCard ? 36f : 40f;
            float flavorTop = detailTop + detailHeight + 12f;
            float flavorHeight = buttonTop - flavorTop - 6f;
            // The flavor text is drawn only when at least 18px remain between the description and
            // the button.
            if (flavorHeight >= 18f)
            {
                GUI.Label(new Rect(card.x + 16f, flavorTop, card.width - 32f, flavorHeight), ArtifactEffectFormatter.Description(powerup.name, powerup.description), bodyStyle);
            }
            // GUI.enabled is global IMGUI state, so it is saved here and restored right after the
            // button. Otherwise the disabled state would spill into later cards.
            bool guiEnabled = GUI.enabled;
            // The button is disabled while save mutations are blocked, when the artifact is at its
            // stack cap, or until the rainbow reels have run 6.45 seconds.
            bool cardEnabled = guiEnabled && !SaveCheckpointSafety.MutationsBlocked && !ArtifactChoiceService.IsAtCap(powerup.id, LocalClient.instance?.myId ?? -1, isMythical) && (!rainbowMode || reelsElapsed >= 6.45f);
            GUI.enabled = cardEnabled;
            bool chosen = GUI.Button(new Rect(card.x + 18f, buttonTop, card.width - 36f, buttonHeight), ChooseText() + (rainbowMatches > 1 ? (LocalizationService.CurrentCode == "ko" ? string.Format(" · {0}개 받기", rainbowBonus) : string.Format(" · CLAIM {0}", rainbowBonus)) : ""), ReforgedGuiTheme.PrimaryButton);
            GUI.enabled = guiEnabled;
            if (chosen)
            {
                // The signed token is submitted, so the mythical flag goes with it. The window
                // only closes if the service accepts the submission.
                if (ArtifactChoiceService.SubmitChoice(chestId, rainbowTokens != null ? rainbowTokens[slot] : powerup.id))
                {
                    // The host applies the choice itself and never gets a reply. Only a non-host
                    // client parks the view, and only when it is still the one being drawn.
                    if (!LocalClient.serverOwner && current != null && current.Id == chestId)
                    {
                        awaitingReply[chestId] = current;
                    }
                    Close();
                }
            }
        }

        /// <summary>
        /// Clears per-view state, stops the slot sound and releases input. Queued views stay, and
        /// the next frame's ShowNext opens the next one.
        /// </summary>
        private void Close()
        {
            current = null;
            choices = null;
            rainbowTokens = null;
            mythical = false;
            rainbowStarted = -1f;
            reelPool = null;
            rainbowMode = false;
            slotAudio?.End();
            ReleaseInput();
        }

        /// <summary>
        /// Closes the open view only while the armor audit mode is enabled.
        /// </summary>
        internal static void CloseAuditPreview()
        {
            if (ArmorAuditMode.Enabled && instance != null)
            {
                instance.Close();
            }
        }

        /// <summary>
        /// The static reference is cleared only when it still points to this component.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Styles are built once from the shared theme. Later calls reapply the current font so a
        /// language change takes effect without rebuilding them.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null)
            {
                LocalizationService.ApplyGuiFont(titleStyle, nameStyle, bodyStyle, tierStyle);
                return;
            }
            ReforgedGuiTheme.Ensure();
            titleStyle = new GUIStyle(ReforgedGuiTheme.Title) { alignment = TextAnchor.MiddleCenter, fontSize = 28 };
            nameStyle = new GUIStyle(ReforgedGuiTheme.Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            bodyStyle = new GUIStyle(ReforgedGuiTheme.Label) { alignment = TextAnchor.UpperCenter, fontSize = 15 };
            tierStyle = new GUIStyle(ReforgedGuiTheme.Muted) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
            LocalizationService.ApplyGuiFont(titleStyle, nameStyle, bodyStyle, tierStyle);
        }

        /// <summary>
        /// Converts the sprite's pixel rectangle in its texture into normalized coordinates so only
        /// that region is drawn. A 64x64 sprite at (128, 0) in a 512x512 atlas gives (0.25, 0,
        /// 0.125, 0.125).
        /// </summary>
        private static void DrawSprite(Sprite sprite, Rect rect)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }
            Rect source = sprite.textureRect;
            Rect uv = new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height, source.width / sprite.texture.width, source.height / sprite.texture.height);
            GUI.DrawTextureWithTexCoords(rect, sprite.texture, uv);
        }

        /// <summary>
        /// Frames the sprite with a red outer border and a thinner gold inner border, plus a red
        /// square on the top-right corner. For a 72px icon, the stroke is 5.4, the inset about 2.05
        /// and the square 13.7px.
        /// </summary>
        private static void DrawMythicalSprite(Sprite sprite, Rect rect)
        {
            DrawSprite(sprite, rect);
            Color red = new Color(0.94f, 0.035f, 0.025f, 1f);
            Color gold = new Color(1f, 0.66f, 0.08f, 1f);
            float stroke = Mathf.Clamp(rect.width * 0.075f, 3f, 7f);
            float inset = Mathf.Max(2f, stroke * 0.38f);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - stroke, rect.y - stroke, rect.width + stroke * 2f, stroke), red);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - stroke, rect.yMax, rect.width + stroke * 2f, stroke), red);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - stroke, rect.y - stroke, stroke, rect.height + stroke * 2f), red);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.xMax, rect.y - stroke, stroke, rect.height + stroke * 2f), red);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - inset, rect.y - inset, rect.width + inset * 2f, inset), gold);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - inset, rect.yMax, rect.width + inset * 2f, inset), gold);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.x - inset, rect.y - inset, inset, rect.height + inset * 2f), gold);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.xMax, rect.y - inset, inset, rect.height + inset * 2f), gold);
            float spark = Mathf.Clamp(rect.width * 0.19f, 10f, 20f);
            ReforgedGuiTheme.DrawAccent(new Rect(rect.xMax - spark * 0.5f, rect.y - spark * 0.5f, spark, spark), red);
        }

        private static string Header()
        {
            return LocalizationService.T("artifact_header");
        }

        private static string Subtitle()
        {
            return LocalizationService.T("artifact_subtitle");
        }

        /// <summary>
        /// Shows the current stacks and the total after claiming, with the gain counted as at least
        /// 1.
        /// </summary>
        private static string StackLine(int stacks, int gain)
        {
            return string.Format(LocalizationService.T("artifact_stack"), stacks, stacks + Mathf.Max(1, gain));
        }

        /// <summary>
        /// With a positive maximum, the line shows either the max state or the next total capped at
        /// the maximum. For example, 4 stacks with a gain of 3 and a maximum of 5 shows 5. Without
        /// a positive maximum, only the count is shown.
        /// </summary>
        private static string MythicalStackLine(string name, int stacks, int gain = 1)
        {
            int maximum = MythicalArtifactService.MaxStacks(name);
            if (maximum > 0 && stacks >= maximum)
            {
                return LocalizationService.Ui("ui_mythical_stacks_max", stacks, maximum);
            }
            return maximum > 0
                ? LocalizationService.Ui("ui_mythical_stacks_next", stacks, maximum, Mathf.Min(maximum, stacks + gain))
                : LocalizationService.Ui("ui_mythical_stacks", stacks);
        }

        private static string ChooseText()
        {
            return LocalizationService.T("artifact_choose");
        }

        /// <summary>
        /// Blue maps to rare and White to common; every other tier is labelled legendary.
        /// </summary>
        private static string TierName(Powerup.PowerTier tier)
        {
            if (tier == Powerup.PowerTier.Blue)
            {
                return LocalizationService.T("tier_rare");
            }
            if (tier == Powerup.PowerTier.White)
            {
                return LocalizationService.T("tier_common");
            }
            return LocalizationService.T("tier_legendary");
        }
    }
}
