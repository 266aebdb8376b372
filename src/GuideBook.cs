/*
 * Holds one character's creature records and the death receipts that keep kills from being counted
 * twice. Every mutating method ends with Touch, which marks the book dirty and bumps Revision;
 * that flag is how the store decides which books to save. Entries are keyed by 64-character hex
 * hashes built by Identity from canonicalized names. MergeCreatureIdentity moves an entry saved
 * under an old key into the entry for the stable key, summing counts and joining lists. Clean
 * trims all display text to a bounded length before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolmeLin
{
    // One independent register per character. Merged counts saturate so
    // corrupt external values cannot overflow.
    [Serializable]
    public sealed class GuideBook
    {
        /// <summary>
        /// The current schema number. The store accepts files with schema 1 to 3 and upgrades them
        /// to 3.
        /// </summary>
        public int Schema = 3;
        /// <summary>
        /// Must equal the uid the store loads the book under, or the loaded file is rejected.
        /// </summary>
        public string CharacterId = "";
        public List<CreatureEntry> Creatures = new List<CreatureEntry>();
        /// <summary>
        /// Each receipt is prefixed with "kill/" or "defeat/". The list only grows.
        /// </summary>
        public List<string> Receipts = new List<string>();

        // Lets entries saved under an older key share the same entry as the
        // stable key.
        internal void MergeCreatureIdentity(string oldKey, string stableKey)
        {
            // Equal keys return without touching the book.
            if (oldKey == stableKey) return;

            CreatureEntry old = Find(oldKey);
            if (old == null) return;

            CreatureEntry stable = Find(stableKey);
            // With no stable entry yet, the old entry is renamed in place and keeps its position
            // in the list.
            if (stable == null) {
                old.Key = stableKey;
                stable = old;
            }
            else {
                // Sums saturate. For example, int.MaxValue - 1 plus 5 gives int.MaxValue.
                stable.Kills = AddCount(stable.Kills, old.Kills);
                stable.Defeats = AddCount(stable.Defeats, old.Defeats);
                stable.HitsLanded = AddCount(stable.HitsLanded, old.HitsLanded);
                stable.HitsTaken = AddCount(stable.HitsTaken, old.HitsTaken);
                stable.BiggestHit = Math.Max(stable.BiggestHit, old.BiggestHit);
                stable.BiggestReceived = Math.Max(stable.BiggestReceived,
                                                  old.BiggestReceived);
                stable.EnemyConfirmed |= old.EnemyConfirmed;
                // The merged entry stays hidden only if both entries were hidden and neither was
                // confirmed as an enemy.
                stable.HiddenNonEnemy = stable.HiddenNonEnemy &&
                                        old.HiddenNonEnemy &&
                                        !stable.EnemyConfirmed;
                // List position stands in for recency, since Discover appends new entries. If old
                // sits at index 4 and stable at 2, old's LastArea and its resistance percentages
                // replace stable's.
                bool oldIsNewer = Creatures.IndexOf(old) > Creatures.IndexOf(stable);
                // FirstSeen is "yyyy-MM-dd", so an ordinal comparison orders the dates, and the
                // earlier non-empty date is kept.
                if (!string.IsNullOrEmpty(old.FirstSeen) &&
                    (string.IsNullOrEmpty(stable.FirstSeen) ||
                     string.CompareOrdinal(old.FirstSeen, stable.FirstSeen) < 0))
                    stable.FirstSeen = old.FirstSeen;
                if (!string.IsNullOrEmpty(old.LastArea) &&
                    (oldIsNewer || string.IsNullOrEmpty(stable.LastArea)))
                    stable.LastArea = old.LastArea;
                foreach (string attack in old.Attacks) AddDistinct(stable.Attacks, attack);
                foreach (string status in old.Statuses) AddDistinct(stable.Statuses, status);
                foreach (LootNote observed in old.Loot) {
                    // Loot is matched by ItemId. An unmatched note object is moved across as is.
                    LootNote existing = stable.Loot.Find(item => item.ItemId == observed.ItemId);
                    if (existing == null) stable.Loot.Add(observed);
                    else existing.Amount = AddCount(existing.Amount, observed.Amount);
                }
                foreach (ResistanceNote observed in old.Resistances) {
                    ResistanceNote existing = stable.Resistances.Find(resistance =>
                                                                      resistance.Type == observed.Type);
                    if (existing == null) stable.Resistances.Add(observed);
                    else {
                        existing.Samples = AddCount(existing.Samples, observed.Samples);
                        if (oldIsNewer) existing.Percent = observed.Percent;
                    }
                }
                if (old.ModelAliases != null)
                    foreach (string alias in old.ModelAliases)
                        stable.RememberModel(alias);
                // The old entry is removed only after all of its data has been copied.
                Creatures.Remove(old);
            }
            // Runs in both branches. In the rename branch Key is already stableKey, so oldKey is
            // kept as an alias.
            stable.RememberModel(oldKey);
            Touch();
        }

        private static int AddCount(int first, int second)
        {
            // Adding as long avoids int wraparound before the cap is applied.
            return (int)Math.Min((long)first + second, int.MaxValue);
        }

        // Transient save state; not written to disk.
        [NonSerialized] public bool Dirty;
        /// <summary>
        /// Goes up by one on every Touch.
        /// </summary>
        [NonSerialized] public int Revision;

        public CreatureEntry Find(string key)
        {
            // Linear search that returns the first entry with this key, or null.
            return Creatures.Find(e => e.Key == key);
        }

        public CreatureEntry Discover(string key, string name, string family, string area)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Missing creature identity");
            CreatureEntry entry = Find(key);
            if (entry == null) {
                // FirstSeen is the UTC date, and Name and Family are truncated by Clean.
                entry = new CreatureEntry { Key = key, Name = Clean(name, 100),
                                            Family = Clean(family, 80),
                                            FirstSeen = DateTime.UtcNow.ToString("yyyy-MM-dd") };
                Creatures.Add(entry);
                Touch();
            }
            // A null or empty area leaves LastArea unchanged. The cleaned area is compared, so a
            // repeat sighting in the same area changes nothing.
            if (!string.IsNullOrEmpty(area) && entry.LastArea != (area = Clean(area, 120))) {
                entry.LastArea = area;
                Touch();
            }
            return entry;
        }

        public void Touch() { Dirty = true; Revision++; }

        public void ConfirmEnemy(CreatureEntry entry)
        {
            // An entry that is already confirmed and visible returns without a Touch. A confirmed
            // entry that is also hidden is made visible again.
            if (entry == null || (entry.EnemyConfirmed && !entry.HiddenNonEnemy)) return;
            entry.EnemyConfirmed = true;
            entry.HiddenNonEnemy = false;
            Touch();
        }

        public void HideNonEnemy(string key)
        {
            CreatureEntry entry = Find(key);
            // Confirmed enemies are never hidden, and hiding twice does nothing.
            if (entry == null || entry.EnemyConfirmed || entry.HiddenNonEnemy) return;
            entry.HiddenNonEnemy = true;
            Touch();
        }

        public void Hit(CreatureEntry e, float damage, bool outgoing, string attack)
        {
            // Rejected damage values do not count as a hit at all.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f) return;
            // Outgoing hits update the landed counters. Incoming hits update the taken counters.
            if (outgoing) { e.HitsLanded++; e.BiggestHit = Math.Max(e.BiggestHit, damage); }
            else { e.HitsTaken++; e.BiggestReceived = Math.Max(e.BiggestReceived, damage); }
            // Only attacks received from the creature are recorded, once each.
            if (!outgoing && !string.IsNullOrEmpty(attack))
                AddDistinct(e.Attacks, Clean(attack, 100));
            Touch();
        }

        public void Resistance(CreatureEntry e, int type, string label, float resistance)
        {
            // Percent holds the latest observed value, and Samples counts how many observations
            // were made.
            if (type < 0 || type > 255 || float.IsNaN(resistance) ||
                float.IsInfinity(resistance)) return;
            ResistanceNote note = e.Resistances.Find(r => r.Type == type);
            if (note == null) { note = new ResistanceNote { Type = type, Label = Clean(label, 50) }; e.Resistances.Add(note); }
            note.Percent = resistance; note.Samples++;
            Touch();
        }

        public bool CountDeath(CreatureEntry e, string receipt, bool playerDefeated)
        {
            if (string.IsNullOrEmpty(receipt)) return false;
            // The prefix lets the same receipt count once as a kill and once as a defeat.
            string receiptKey = (playerDefeated ? "defeat/" : "kill/") + receipt;
            if (Receipts.Contains(receiptKey)) return false;
            // Record the receipt before the count so a repeated death event
            // is ignored.
            Receipts.Add(receiptKey);
            if (playerDefeated) e.Defeats++; else e.Kills++;
            Touch();
            return true;
        }

        public void Status(CreatureEntry e, string name)
        {
            // Touch runs only when the status is new to the entry.
            if (!string.IsNullOrEmpty(name) && AddDistinct(e.Statuses, Clean(name, 100))) Touch();
        }

        public void Loot(CreatureEntry e, int id, string name, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(name)) return;
            LootNote note = e.Loot.Find(n => n.ItemId == id);
            if (note == null) { note = new LootNote { ItemId = id, Name = Clean(name, 100) }; e.Loot.Add(note); }
            // Each call adds at most 100000. For example, an amount of 250000 adds 100000.
            note.Amount += Math.Min(amount, 100000);
            Touch();
        }

        private static bool AddDistinct(List<string> list, string value)
        {
            if (list.Contains(value)) return false;
            list.Add(value);
            return true;
        }

        public static string Clean(string value, int max)
        {
            // Removes <...> tags, turns control characters into spaces, trims, then truncates. For
            // example, "<b>Wolf</b>\n" becomes "Wolf".
            value = Regex.Replace(value ?? "", "<[^>]*>", "");
            value = Regex.Replace(value, @"[\p{Cc}]", " ").Trim();
            return value.Length <= max ? value : value.Substring(0, max);
        }

        // Clone and instance suffixes are implementation details, not
        // independent observed creatures. Case, whitespace and backslashes
        // are normalized.
        public static string Canonical(string value)
        {
            // For example, "Troglodyte(Clone) [Instance 2]" becomes "Troglodyte" here, and
            // "troglodyte" after lowercasing.
            value = Regex.Replace(value ?? "", @"\(Clone\)|\s*\[Instance[^\]]*\]", "",
                                  RegexOptions.IgnoreCase);
            return Regex.Replace(value.Replace('\\', '/').Trim().ToLowerInvariant(), @"\s+", " ");
        }

        public static string Hash(string input)
        {
            using (SHA256 sha = SHA256.Create()) {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                // Produces 64 lowercase hex characters, the format RememberModel and ModelKey
                // accept.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        // Object name uses spawn/scene order, so it is deliberately not part of
        // stable identity. Prefab name is the primary collapse key; the more
        // general model/audio name covers collective roots with no prefab name.
        public static string Identity(string prefab, string stableName, string visual)
        {
            // Each part is canonicalized before joining, so an empty prefab leaves an empty
            // segment before the first "|".
            return Hash(Canonical(prefab) + "|" + Canonical(stableName) + "|" + Canonical(visual));
        }
    }

    [Serializable]
    public sealed class CreatureEntry
    {
        public string Key = "";
        public string Name = "";
        public string Family = "";
        public string FirstSeen = "";
        public string LastArea = "";
        public int Kills;
        public int Defeats;
        public int HitsLanded;
        public int HitsTaken;
        public float BiggestHit;
        public float BiggestReceived;

        // Added in schema 3; absent from older saves.
        [OptionalField(VersionAdded = 3)]
        public bool EnemyConfirmed;
        [OptionalField(VersionAdded = 3)]
        public bool HiddenNonEnemy;

        // Earlier keys of this creature, kept so data stored under them can
        // still be found.
        [OptionalField] public List<string> ModelAliases;

        public List<ResistanceNote> Resistances = new List<ResistanceNote>();
        public List<string> Attacks = new List<string>();
        public List<string> Statuses = new List<string>();
        public List<LootNote> Loot = new List<LootNote>();

        internal void RememberModel(string key)
        {
            // Only hash-shaped keys are stored as aliases, and an entry never stores its own key.
            if (key == Key || key == null ||
                !System.Text.RegularExpressions.Regex.IsMatch(key, @"\A[0-9a-f]{64}\z"))
                return;
            if (ModelAliases == null) ModelAliases = new List<string>();
            if (!ModelAliases.Contains(key)) ModelAliases.Add(key);
        }

        /// <summary>
        /// Returns Key when the callback accepts it or there are no aliases. Otherwise it returns
        /// the first hash-shaped alias the callback accepts, and falls back to Key if none is
        /// accepted.
        /// </summary>
        internal string ModelKey(Func<string, bool> exists)
        {
            if (exists(Key) || ModelAliases == null) return Key;
            return ModelAliases.Find(key => key != null &&
                System.Text.RegularExpressions.Regex.IsMatch(key, @"\A[0-9a-f]{64}\z") &&
                exists(key)) ?? Key;
        }
    }
    /// <summary>
    /// Percent is in percent units. Schema 1 files stored fractions, which the store scales up on
    /// load.
    /// </summary>
    [Serializable] public sealed class ResistanceNote { public int Type; public int Samples; public float Percent; public string Label = ""; }
    [Serializable] public sealed class LootNote { public int ItemId; public int Amount; public string Name = ""; }
}
