/*
 * Runs a creature guide inside a Unity game through BepInEx and Harmony. Awake binds settings,
 * creates the model cache folder and the GuideStore, and applies every Harmony patch in the
 * assembly. Update flushes the store every five seconds; once loading is done it settles pending
 * loot, scans once a second for visible enemies, and starts at most one model-capture coroutine at
 * a time from a queue. Discover is the shared path by which a sighting, fight or looted corpse
 * records a creature in the player's GuideBook and may queue a capture. A scene change stops the
 * capture, settles loot, flushes, and clears per-scene state and views.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SolmeLin
{
    [BepInPlugin(Id, "Bestiary", "1.0.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchSelf in OnDestroy removes only the patches applied under
        /// it.
        /// </summary>
        public const string Id = "Torletra.SolmeLin";
        internal static Plugin Instance;
        /// <summary>
        /// Private Character fields read by reflection; Key reads m_name and m_nameLocKey through
        /// these.
        /// </summary>
        internal static readonly FieldInfo StableName = AccessTools.Field(typeof(Character), "m_name");
        internal static readonly FieldInfo NameKey = AccessTools.Field(typeof(Character), "m_nameLocKey");
        internal static readonly FieldInfo InventoryOwner = AccessTools.Field(typeof(CharacterInventory), "m_character");
        internal GuideStore Store;
        internal string CacheFolder;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<bool> Models;
        internal ConfigEntry<float> DiscoveryRange;
        private Harmony harmony;
        private float nextScan;
        private float nextSave;
        private bool capturingModel;
        private Coroutine captureRoutine;
        /// <summary>
        /// One GuideView per local player's CharacterUI, added lazily by Scan and destroyed on
        /// scene change or plugin destroy.
        /// </summary>
        private readonly Dictionary<CharacterUI, GuideView> views = new Dictionary<CharacterUI, GuideView>();
        /// <summary>
        /// Keys queued or being captured, so Discover cannot queue the same creature twice;
        /// CaptureModel's finally removes the key.
        /// </summary>
        private readonly HashSet<string> captured = new HashSet<string>();
        /// <summary>
        /// Earliest unscaled time at which Discover may check a key's cache files again, five
        /// seconds after the last check.
        /// </summary>
        private readonly Dictionary<string, float> nextModelCheck = new Dictionary<string, float>();
        private readonly Queue<CaptureRequest> captures = new Queue<CaptureRequest>();
        /// <summary>
        /// "Type: message" strings already logged, so Report writes each distinct exception once.
        /// </summary>
        private readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Tracks one item taken from a corpse until the player's inventory count rises. Before is
        /// the count baseline, Expected the amount still to credit, and Silver switches counting
        /// from item count to ContainedSilver.
        /// </summary>
        private sealed class LootReceipt
        {
            internal Character Player;
            internal Item Item;
            internal string Key;
            internal string Name;
            internal string ItemUID;
            internal int Id;
            internal int Expected;
            internal int Before;
            internal float Deadline;
            internal bool Silver;
        }
        private readonly List<LootReceipt> pendingLoot = new List<LootReceipt>();
        /// <summary>
        /// Per enemy, the unscaled time each player UID last fought it; entries for destroyed
        /// enemies are pruned at the end of Scan.
        /// </summary>
        internal readonly Dictionary<Character, Dictionary<string, float>> Participants = new Dictionary<Character, Dictionary<string, float>>();
        internal readonly Dictionary<string, Opponent> LastEnemies = new Dictionary<string, Opponent>();
        /// <summary>
        /// Reused buffer for Visible; a full buffer is treated as not visible.
        /// </summary>
        private readonly RaycastHit[] sightHits = new RaycastHit[64];
        internal sealed class Opponent
        {
            internal Character Actor;
            internal float Time;
        }
        private sealed class CaptureRequest
        {
            internal Character Player;
            internal Character Actor;
            internal string Key;
            internal float After;
        }

        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true,
                "Add a discovery-based creature guide to the journal and inventory.");
            Models = Config.Bind("Display", "Creature models", true,
                "Capture and display renderer-only creature models. No AI, colliders or character scripts are cloned.");
            DiscoveryRange = Config.Bind("Discovery", "Observation distance", 32f,
                new ConfigDescription("Maximum distance for seeing a creature. Combat and corpse-looting can discover it at any range.",
                    new AcceptableValueRange<float>(5f, 60f)));
            string folder = System.IO.Path.Combine(Paths.ConfigPath, "SolmeLin");
            CacheFolder = System.IO.Path.Combine(folder, "Models");
            System.IO.Directory.CreateDirectory(CacheFolder);
            Store = new GuideStore(System.IO.Path.Combine(folder, "Characters"), Report);
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            SceneManager.activeSceneChanged += SceneChanged;
            Logger.LogInfo("Bestiary ready. Open the Journal and select Bestiary in its bottom-left corner.");
        }
        /// <summary>
        /// True only with a live, enabled instance and a level loader that reports overall loading
        /// done and no gameplay loading.
        /// </summary>
        internal static bool Ready { get { return Instance && Instance.Enabled.Value && NetworkLevelLoader.Instance
            && NetworkLevelLoader.Instance.IsOverallLoadingDone && !NetworkLevelLoader.Instance.IsGameplayLoading; } }
        internal static bool Local(Character c) { return c && c.IsLocalPlayer && !c.UID.IsNull; }
        internal static bool Creature(Character c)
        { return c && !c.IsLocalPlayer && c.PlayerType == PlayerSystem.PlayerTypes.Default && !c.OwnerPlayerSys; }
        internal static string Uid(Character c) { return c ? (string)c.UID : ""; }
        /// <summary>
        /// Combines prefab path, localization key, stable name and visuals prefab name, passing
        /// GuideBook.Identity's result as the last argument of StableKey.
        /// </summary>
        internal static string Key(Character c)
        {
            // The display name stands in for the stable name only when both m_name and
            // m_nameLocKey are empty.
            string stableName = Convert.ToString(StableName.GetValue(c));
            string localizationKey = Convert.ToString(NameKey.GetValue(c));
            if (string.IsNullOrEmpty(stableName) && string.IsNullOrEmpty(localizationKey)) stableName = c.Name;
            string visual = c.CharacterVisualsPrefab ? c.CharacterVisualsPrefab.name : "";
            return CreatureIdentity.StableKey(c.PathToPrefab, localizationKey, stableName, visual,
                GuideBook.Identity(c.PathToPrefab, localizationKey + "|" + stableName, visual));
        }
        /// <summary>
        /// Splits camel case and underscores before cleaning to 120 characters, so a scene named
        /// "AbcDef_Gh" becomes "Abc Def Gh".
        /// </summary>
        internal static string Area() { return GuideBook.Clean(Regex.Replace(SceneManager.GetActiveScene().name, "([a-z])([A-Z])", "$1 $2").Replace('_', ' '), 120); }
        /// <summary>
        /// Null for non-local characters.
        /// </summary>
        internal GuideBook Book(Character player) { return Local(player) ? Store.Get(Uid(player)) : null; }

        /// <summary>
        /// Returns null when EnemyFilter rejects the pair; otherwise the subtitle is the prefab's
        /// file name, or "Custom creature" when there is no prefab path.
        /// </summary>
        internal CreatureEntry Discover(Character player, Character enemy)
        {
            if (!EnemyFilter.IsEnemy(player, enemy)) return null;
            GuideBook book = Book(player);
            string key = Key(enemy);
            string subtitle = string.IsNullOrEmpty(enemy.PathToPrefab) ? "Custom creature" : System.IO.Path.GetFileName(enemy.PathToPrefab);
            CreatureEntry entry = book.Discover(key, enemy.Name, subtitle, Area());
            book.ConfirmEnemy(entry);
            // A capture is queued only when the .afg or .signature file is missing or the stored
            // signature differs from the current fingerprint. Example: a first sighting at t=100
            // sets the next check to 105 and queues a request due at 102.
            if (Models.Value && !captured.Contains(key))
            {
                float retry;
                if (!nextModelCheck.TryGetValue(key, out retry) || Time.unscaledTime >= retry)
                {
                    nextModelCheck[key] = Time.unscaledTime + 5f;
                    string signature = ModelArchive.Fingerprint(enemy);
                    string path = System.IO.Path.Combine(CacheFolder, key + ".afg");
                    string signaturePath = System.IO.Path.Combine(CacheFolder, key + ".signature");
                    if (!System.IO.File.Exists(path) || !System.IO.File.Exists(signaturePath)
                        || System.IO.File.ReadAllText(signaturePath) != signature)
                    {
                        captured.Add(key);
                        captures.Enqueue(new CaptureRequest { Player = player, Actor = enemy, Key = key, After = Time.unscaledTime + 2f });
                    }
                }
            }
            return entry;
        }

        private void Update()
        {
            try
            {
                // Runs before the Ready check, so saving continues during loading.
                if (Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 5f; Store.Flush(); }
                if (!Ready) return;
                CheckLoot();
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 1f;
                    Scan();
                }
                // Requests are due in queue order because each gets the same two-second delay from
                // a rising clock, so checking only the head is enough.
                if (!capturingModel && captures.Count > 0 && Time.unscaledTime >= captures.Peek().After)
                {
                    CaptureRequest task = captures.Dequeue();
                    capturingModel = true;
                    captureRoutine = StartCoroutine(CaptureModel(task));
                }
            }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>
        /// The inner enumerator is stepped by hand because yield return cannot sit inside a try
        /// with a catch; MoveNext runs inside the catch, the yield outside it. An exception ends
        /// the loop and leaves complete as the callback last set it.
        /// </summary>
        private System.Collections.IEnumerator CaptureModel(CaptureRequest task)
        {
            try
            {
                if (!EnemyFilter.IsEnemy(task.Player, task.Actor)) yield break;
                bool complete = false;
                System.Collections.IEnumerator capture = ModelArchive.CaptureAsync(task.Actor, task.Key, CacheFolder, success => complete = success);
                while (true)
                {
                    object step;
                    try
                    {
                        if (!capture.MoveNext()) break;
                        step = capture.Current;
                    }
                    catch (Exception ex) { Report(ex); break; }
                    yield return step;
                }
                if (complete)
                {
                    // The signature is written only after a successful capture and only if the
                    // actor still exists; without it Discover queues the creature again later.
                    if (task.Actor) GuideStore.AtomicWrite(System.IO.Path.Combine(CacheFolder, task.Key + ".signature"),
                        System.Text.Encoding.UTF8.GetBytes(ModelArchive.Fingerprint(task.Actor)));
                    foreach (GuideView v in views.Values) if (v) v.ModelChanged(task.Key);
                }
            }
            finally { captured.Remove(task.Key); capturingModel = false; captureRoutine = null; }
        }

        /// <summary>
        /// Works on a snapshot of the character list, and every enemy is tested against every local
        /// player that is alive.
        /// </summary>
        private void Scan()
        {
            if (!CharacterManager.Instance) return;
            List<Character> all = new List<Character>(CharacterManager.Instance.Characters.Values);
            foreach (Character player in all)
            {
                if (!Local(player) || !player.CharacterUI || !player.IsLateInitDone) continue;
                CharacterUI ui = player.CharacterUI;
                if (!views.ContainsKey(ui))
                {
                    // If Initialize throws, the component is removed and the exception rethrown to
                    // Update, so the next scan tries again.
                    GuideView view = ui.gameObject.AddComponent<GuideView>();
                    try { view.Initialize(ui, this); views.Add(ui, view); } catch { Destroy(view); throw; }
                }
                if (!player.Alive) continue;
                foreach (Character enemy in all)
                {
                    bool isEnemy;
                    if (!Creature(enemy) || !enemy.IsLateInitDone || !enemy.gameObject.activeInHierarchy
                        || !EnemyFilter.TryClassify(player, enemy, out isEnemy)) continue;
                    // Creatures classified as non-enemies are hidden before the alive, range and
                    // sight checks.
                    if (!isEnemy) { Book(player).HideNonEnemy(Key(enemy)); continue; }
                    if (!enemy.IsAI || !enemy.Stats || !enemy.Alive) continue;
                    Vector3 delta = enemy.CenterPosition - player.CenterPosition;
                    // Compares squared lengths: a range of 32 gives 1024.
                    if (delta.sqrMagnitude > DiscoveryRange.Value * DiscoveryRange.Value) continue;
                    // A dot of 0.2 with the normalized direction allows about 78 degrees either
                    // side of where the player faces.
                    if (Vector3.Dot(player.transform.forward, delta.normalized) < 0.2f) continue;
                    if (!Visible(player, enemy, delta)) continue;
                    Discover(player, enemy);
                }
            }
            // Unity's null check is true for destroyed enemies, whose entries are collected first
            // and removed after the loop.
            List<Character> deadKeys = new List<Character>();
            foreach (KeyValuePair<Character, Dictionary<string, float>> pair in Participants)
                if (!pair.Key) deadKeys.Add(pair.Key);
            foreach (Character dead in deadKeys) Participants.Remove(dead);
        }

        /// <summary>
        /// Casts from the player's center toward the enemy's center and finds the nearest hit not
        /// on the player. The enemy is visible when nothing is hit, only the player is hit, or the
        /// nearest hit belongs to the enemy; scenery gives a null occluder and blocks sight.
        /// </summary>
        private bool Visible(Character player, Character enemy, Vector3 delta)
        {
            int count = Physics.RaycastNonAlloc(player.CenterPosition, delta.normalized, sightHits, delta.magnitude,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped closer hits, so the result cannot be trusted.
            if (count == sightHits.Length) return false;
            float nearest = float.PositiveInfinity;
            Character occluder = null;
            for (int i = 0; i < count; i++)
            {
                Character hit = sightHits[i].collider.GetComponentInParent<Character>();
                if (hit == player || sightHits[i].distance >= nearest) continue;
                nearest = sightHits[i].distance;
                occluder = hit;
            }
            return count == 0 || float.IsPositiveInfinity(nearest) || occluder == enemy;
        }

        /// <summary>
        /// Records the time for this player even when the enemy is already present, replacing the
        /// earlier time.
        /// </summary>
        internal void RegisterCombat(Character player, Character enemy)
        {
            if (!EnemyFilter.IsEnemy(player, enemy)) return;
            Dictionary<string, float> players;
            if (!Participants.TryGetValue(enemy, out players)) { players = new Dictionary<string, float>(); Participants.Add(enemy, players); }
            players[Uid(player)] = Time.unscaledTime;
        }

        /// <summary>
        /// One receipt per player and item UID. Stackable items and silver expect their remaining
        /// amount, at least 1; others expect 1. Receipts lapse after 12 seconds.
        /// </summary>
        internal void WatchLoot(Character player, Character corpse, Item item)
        {
            if (pendingLoot.Exists(r => r.Player == player && r.ItemUID == item.UID)) return;
            CreatureEntry entry = Discover(player, corpse);
            if (entry == null) return;
            bool silver = item is Currency && !((Currency)item).IsGold;
            pendingLoot.Add(new LootReceipt {
                Player = player, Item = item, Key = entry.Key, Name = item.Name, ItemUID = item.UID, Id = item.ItemID,
                Expected = item.IsStackable || silver ? Math.Max(1, item.RemainingAmount) : 1,
                Before = silver ? player.Inventory.ContainedSilver : player.Inventory.ItemCount(item.ItemID),
                Silver = silver, Deadline = Time.unscaledTime + 12f
            });
        }

        /// <summary>
        /// Credits the rise over the baseline, capped at Expected. Example: Before 3, Expected 5,
        /// count now 5 gives 2 credited, Expected 3 and Before 5. The gain counts only when the
        /// item is gone, now owned by the player, or its stack shrank below Expected.
        /// </summary>
        internal void CheckLoot()
        {
            for (int i = 0; i < pendingLoot.Count;)
            {
                LootReceipt watch = pendingLoot[i];
                if (!watch.Player || Time.unscaledTime > watch.Deadline) { pendingLoot.RemoveAt(i); continue; }
                int now = watch.Silver ? watch.Player.Inventory.ContainedSilver : watch.Player.Inventory.ItemCount(watch.Id);
                int gained = Math.Min(watch.Expected, Math.Max(0, now - watch.Before));
                bool trustworthy = !watch.Item || watch.Item.OwnerCharacter == watch.Player
                    || watch.Item.RemainingAmount < watch.Expected;
                if (gained > 0 && trustworthy)
                {
                    GuideBook book = Book(watch.Player);
                    CreatureEntry entry = book.Find(watch.Key);
                    if (entry != null) book.Loot(entry, watch.Id, watch.Name, gained);
                    // Other receipts for the same player and item id raise their baseline, so one
                    // gain is not credited twice.
                    foreach (LootReceipt sibling in pendingLoot)
                        if (sibling != watch && sibling.Player == watch.Player && sibling.Id == watch.Id) sibling.Before += gained;
                    watch.Expected -= gained;
                    watch.Before = now;
                }
                // The index advances only when nothing was removed, since RemoveAt shifts later
                // receipts down.
                if (watch.Expected <= 0) pendingLoot.RemoveAt(i);
                else i++;
            }
        }

        internal GuideView View(CharacterUI ui) { GuideView v; return ui && views.TryGetValue(ui, out v) ? v : null; }
        /// <summary>
        /// CheckLoot runs before the clear, so gains already in the inventory are credited and then
        /// flushed.
        /// </summary>
        private void SceneChanged(Scene before, Scene after)
        {
            if (captureRoutine != null) StopCoroutine(captureRoutine);
            captureRoutine = null;
            capturingModel = false;
            CheckLoot();
            Store.Flush(); Participants.Clear(); LastEnemies.Clear(); captures.Clear(); captured.Clear(); nextModelCheck.Clear(); pendingLoot.Clear();
            foreach (GuideView v in views.Values) if (v) Destroy(v);
            views.Clear();
        }
        /// <summary>
        /// Logs once per exception type and message; later repeats are dropped.
        /// </summary>
        internal void Report(Exception ex)
        { string key = ex.GetType().Name + ": " + ex.Message; if (warned.Add(key)) Logger.LogWarning("Bestiary: " + key + "\n" + ex.StackTrace); }
        private void OnApplicationQuit() { if (Store != null) Store.Flush(); }
        /// <summary>
        /// Unsubscribes, saves and removes the patches and views; Instance is cleared only if it
        /// still points here.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            if (Store != null) Store.Flush();
            if (harmony != null) harmony.UnpatchSelf();
            foreach (GuideView v in views.Values) if (v) Destroy(v);
            if (Instance == this) Instance = null;
        }
    }
}
