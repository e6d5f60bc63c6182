/*
 * Keeps a per-save-slot ledger of benches as JSON files under the BepInEx config folder, one file
 * per slot, and migrates an older shared benches.json once. Add, Remove, Clear, Snapshot, Load and
 * Save first call EnsureActiveProfile, which derives a slot-N key from GameManager and switches
 * ledgers when the key differs. A switch saves the outgoing ledger without updating its play time,
 * resets memory and loads the new slot's file. A file whose recorded play time exceeds the game's
 * by more than 300 seconds is moved aside under a timestamped name and replaced by an empty
 * ledger. Add merges duplicates by scene|marker key, and saving writes only fixed or placed
 * benches, through a temp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace BenchScan.Data
{
    /// <summary>
    /// One bench row as stored in JSON; Fixed, Key, IsTrapBench and Position are runtime-only and
    /// not serialized.
    /// </summary>
    [Serializable]
    public class BenchEntry
    {
        public string Scene;
        public string Marker;
        public string BenchObject;
        public string DisplayName;
        public string Area;
        public string Zone;
        public float X;
        public float Y;
        public float Z;
        public bool FacingRight;
        public string DiscoveredUtc;
        public bool CatalogOnly;
        public string Condition;
        public string TrueMarker;
        public string FalseMarker;
        public string TrueScene;
        public string FalseScene;

        [JsonIgnore]
        public bool Fixed;

        /// <summary>
        /// Set once this save has used the bench as its respawn point.
        /// </summary>
        public bool Discovered;

        /// <summary>
        /// Identity used by the lookup dictionary and by Remove, for example Town|Bench.
        /// </summary>
        [JsonIgnore]
        public string Key => Scene + "|" + Marker;

        /// <summary>
        /// A bench counts as a trap if its marker or object name contains TrapBench in any letter
        /// case. Add refuses such rows, and Apply and saving strip them.
        /// </summary>
        [JsonIgnore]
        public bool IsTrapBench => IsTrapName(Marker) || IsTrapName(BenchObject);

        private static bool IsTrapName(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf("TrapBench", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [JsonIgnore]
        public Vector3 Position => new Vector3(X, Y, Z);

        /// <summary>
        /// Type defaults to 1 and SortOrder to -1; a SortOrder of 100000 or more marks the row as
        /// placed in IsPlacedBenchEntry.
        /// </summary>
        public int Type = 1;
        public int SortOrder = -1;

        /// <summary>
        /// Stamps DiscoveredUtc with the current UTC time; Discovered and CatalogOnly stay false.
        /// </summary>
        public static BenchEntry Create(
            string scene,
            string marker,
            string benchObject,
            string displayName,
            string area,
            Vector3 position,
            bool facingRight,
            string zone = null
        )
        {
            return new BenchEntry
            {
                Scene = scene,
                Marker = marker,
                BenchObject = benchObject,
                DisplayName = displayName,
                Area = area,
                Zone = zone,
                X = position.x,
                Y = position.y,
                Z = position.z,
                FacingRight = facingRight,
                DiscoveredUtc = DateTime.UtcNow.ToString("o"),
            };
        }
        /// <summary>
        /// Shallow copy. Every field is a value or an immutable string, so editing the copy leaves
        /// the source unchanged.
        /// </summary>
        public BenchEntry Copy()
        {
            return (BenchEntry)MemberwiseClone();
        }

        public override string ToString()
        {
            return DisplayName + " (" + Scene + "/" + Marker + ")";
        }
    }

    /// <summary>Persistent store for benches discovered in this profile.</summary>
    public sealed class BenchIndex
    {
        /// <summary>
        /// The public fields form a ledger file's JSON shape. ReadIndex deserializes files into
        /// this same class and uses it as a plain data holder.
        /// </summary>
        public string GameVersion = string.Empty;
        public int SaveSlot = -1;
        public List<BenchEntry> Benches = new List<BenchEntry>();

        /// <summary>
        /// Guards only the lazy creation in Instance; no other member takes this lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static BenchIndex _instance;
        /// <summary>
        /// Location shared by every save before per-slot files existed; it is read at most once,
        /// during migration, and then renamed.
        /// </summary>
        private static readonly string LegacyPath = Path.Combine(
            Paths.ConfigPath,
            "BenchScan",
            "benches.json"
        );
        /// <summary>
        /// Play-time tolerance in seconds. It decides when a ledger belongs to an earlier, longer
        /// playthrough, and when a save is too young to receive the legacy file.
        /// </summary>
        private const float NewSavePlayTimeMarginSeconds = 300f;

        /// <summary>
        /// Game play time at the last save made with updatePlayTime; compared with the live value
        /// to detect a restarted slot.
        /// </summary>
        public float LastPlayTime;

        /// <summary>
        /// Empty means no save is active. Then IndexPath points to the legacy file, Add and Remove
        /// return false, and Save does nothing.
        /// </summary>
        private string _activeProfileKey = string.Empty;
        /// <summary>
        /// Lazily built lookup over Benches; it is set to null whenever Benches is replaced, so
        /// ByKey rebuilds it on next use.
        /// </summary>
        private Dictionary<string, BenchEntry> _byKey;
        /// <summary>
        /// Legacy migration is attempted at most once per process, on the first profile loaded.
        /// </summary>
        private bool _legacyMigrationChecked;
        /// <summary>
        /// Set for the duration of SwitchProfile so a nested EnsureActiveProfile call cannot start
        /// a second switch.
        /// </summary>
        private bool _switchingProfile;

        public static BenchIndex Instance
        {
            get
            {
                // Double-checked creation: the second null test inside the lock keeps two threads
                // from both constructing and loading an instance.
                if (_instance == null)
                {
                    lock (Sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new BenchIndex();
                            // Load calls EnsureActiveProfile, so a first access from a gameplay
                            // scene already loads the current slot's ledger.
                            _instance.Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public static string IndexDirectory => Path.Combine(Paths.ConfigPath, "BenchScan");
        public static string SavesDirectory => Path.Combine(IndexDirectory, "saves");

        [JsonIgnore]
        public string IndexPath =>
            HasActiveProfile ? ProfilePath(_activeProfileKey) : LegacyIndexPath;

        [JsonIgnore]
        public string ActiveProfileKey => _activeProfileKey;

        [JsonIgnore]
        public bool HasActiveProfile => !string.IsNullOrEmpty(_activeProfileKey);

        public static string LegacyIndexPath => LegacyPath;

        private Dictionary<string, BenchEntry> ByKey
        {
            get
            {
                if (_byKey == null)
                {
                    _byKey = new Dictionary<string, BenchEntry>();
                    // A later row with the same key overwrites the earlier one in the dictionary,
                    // while Benches keeps both rows.
                    foreach (var entry in Benches)
                    {
                        if (entry != null && !string.IsNullOrEmpty(entry.Key))
                        {
                            _byKey[entry.Key] = entry;
                        }
                    }
                }
                return _byKey;
            }
        }

        [JsonIgnore]
        public int Count => Benches.Count;

        /// <summary>Switches to the ledger of the current save slot when it has changed.</summary>
        public bool EnsureActiveProfile()
        {
            // Mid-switch, the current state is returned without starting another switch.
            if (_switchingProfile)
            {
                return HasActiveProfile;
            }

            var key = CurrentProfileKey();
            if (string.IsNullOrEmpty(key))
            {
                // Leaving gameplay (a menu, no GameManager, or no slot number) saves the current
                // ledger and unloads it by switching to the empty key.
                if (HasActiveProfile)
                {
                    SwitchProfile(string.Empty);
                }
                return false;
            }

            // For example, going from slot-1 to slot-2 saves the first ledger and loads the
            // second.
            if (!string.Equals(_activeProfileKey, key, StringComparison.Ordinal))
            {
                SwitchProfile(key);
            }
            return HasActiveProfile;
        }

        /// <summary>
        /// Returns true when a row was added or an existing row changed; the caller must call Save
        /// to persist it. It refuses entries when no save is active, when scene or marker is
        /// missing, for traps, and for benches neither in FixedBenchTable nor placed.
        /// </summary>
        public bool Add(BenchEntry entry)
        {
            if (!EnsureActiveProfile())
            {
                return false;
            }
            if (
                entry == null
                || string.IsNullOrEmpty(entry.Scene)
                || string.IsNullOrEmpty(entry.Marker)
            )
            {
                return false;
            }
            if (entry.IsTrapBench)
            {
                return false;
            }
            if (
                !FixedBenchTable.Instance.ContainsFixedEntry(entry)
                && !IsPlacedBenchEntry(entry)
            )
            {
                return false;
            }

            var key = entry.Key;
            if (ByKey.TryGetValue(key, out var existing))
            {
                var changed = false;
                // An all-zero position counts as unknown and never overwrites a stored one;
                // FacingRight is updated only together with the position.
                var hasPosition = entry.X != 0f || entry.Y != 0f || entry.Z != 0f;
                if (
                    hasPosition
                    && (
                        existing.X != entry.X
                        || existing.Y != entry.Y
                        || existing.Z != entry.Z
                    )
                )
                {
                    existing.X = entry.X;
                    existing.Y = entry.Y;
                    existing.Z = entry.Z;
                    existing.FacingRight = entry.FacingRight;
                    changed = true;
                }
                if (
                    !string.IsNullOrEmpty(entry.BenchObject)
                    && existing.BenchObject != entry.BenchObject
                )
                {
                    existing.BenchObject = entry.BenchObject;
                    changed = true;
                }
                // These flags move only one way: CatalogOnly can be cleared and Discovered can be
                // set, never the reverse.
                if (!entry.CatalogOnly && existing.CatalogOnly)
                {
                    existing.CatalogOnly = false;
                    changed = true;
                }
                if (entry.Discovered && !existing.Discovered)
                {
                    existing.Discovered = true;
                    changed = true;
                }
                // Any non-empty timestamp that differs replaces the stored one.
                if (
                    !string.IsNullOrEmpty(entry.DiscoveredUtc)
                    && (
                        string.IsNullOrEmpty(existing.DiscoveredUtc)
                        || entry.DiscoveredUtc != existing.DiscoveredUtc
                    )
                )
                {
                    existing.DiscoveredUtc = entry.DiscoveredUtc;
                    changed = true;
                }
                // Area and Zone only fill in blanks, and an Area of Unknown counts as blank.
                if (
                    !string.IsNullOrEmpty(entry.Area)
                    && entry.Area != "Unknown"
                    && (string.IsNullOrEmpty(existing.Area) || existing.Area == "Unknown")
                )
                {
                    existing.Area = entry.Area;
                    changed = true;
                }
                if (!string.IsNullOrEmpty(entry.Zone) && string.IsNullOrEmpty(existing.Zone))
                {
                    existing.Zone = entry.Zone;
                    changed = true;
                }
                // Only placeholder names are replaced: empty, RestBench, Bench, or the scene name
                // itself.
                if (
                    !string.IsNullOrEmpty(entry.DisplayName)
                    && existing.DisplayName != entry.DisplayName
                    && (
                        string.IsNullOrEmpty(existing.DisplayName)
                        || existing.DisplayName == "RestBench"
                        || existing.DisplayName == "Bench"
                        || existing.DisplayName == existing.Scene
                    )
                )
                {
                    existing.DisplayName = entry.DisplayName;
                    changed = true;
                }
                return changed;
            }

            // The caller's object itself is stored, not a copy, so later changes to it appear in
            // the index.
            ByKey[key] = entry;
            Benches.Add(entry);
            return true;
        }

        /// <summary>
        /// Returns the live list: Add and Remove show through it, but a profile switch installs a
        /// new list, leaving this reference on the old rows.
        /// </summary>
        public IEnumerable<BenchEntry> Snapshot()
        {
            EnsureActiveProfile();
            return Benches;
        }

        /// <summary>
        /// Clears memory only, and does so even without an active save; the file keeps its rows
        /// until the next Save.
        /// </summary>
        public void Clear()
        {
            EnsureActiveProfile();
            Benches.Clear();
            ByKey.Clear();
        }

        public bool Remove(string key)
        {
            if (!EnsureActiveProfile() || string.IsNullOrEmpty(key))
            {
                return false;
            }

            // A linear search over Benches, so the first row carrying the key is the one removed.
            BenchEntry found = null;
            foreach (var entry in Benches)
            {
                if (entry != null && entry.Key == key)
                {
                    found = entry;
                    break;
                }
            }
            if (found == null)
            {
                return false;
            }

            Benches.Remove(found);
            ByKey.Remove(key);
            return true;
        }

        /// <summary>
        /// With no active save the in-memory ledger is emptied; otherwise the active slot's file is
        /// read again.
        /// </summary>
        public void Load()
        {
            if (!EnsureActiveProfile())
            {
                ResetInMemory();
                return;
            }
            LoadProfileFile(_activeProfileKey);
        }

        /// <summary>
        /// Writes the active ledger and records the current play time in it.
        /// </summary>
        public void Save()
        {
            if (!EnsureActiveProfile())
            {
                return;
            }
            SaveCurrentProfile(true);
        }

        /// <summary>
        /// Builds slot-N from GameManager.profileID, falling back to PlayerData.profileID when the
        /// former is negative. For example, 2 gives slot-2; -1 in both gives an empty key.
        /// </summary>
        private static string CurrentProfileKey()
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (
                !scene.IsValid()
                || string.IsNullOrEmpty(scene.name)
                || scene.name.StartsWith("Pre_", StringComparison.Ordinal)
                || scene.name.StartsWith("Menu", StringComparison.OrdinalIgnoreCase)
            )
            {
                return string.Empty;
            }

            var gm = GameManager.instance;
            var data = gm == null ? null : gm.playerData;
            if (gm == null || data == null)
            {
                return string.Empty;
            }

            var profileID = gm.profileID;
            if (profileID < 0)
            {
                profileID = data.profileID;
            }
            if (profileID < 0)
            {
                return string.Empty;
            }
            return "slot-" + profileID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverses the key format: slot-3 gives 3, while any other prefix or a non-numeric suffix
        /// gives -1. The 5 is the length of slot-.
        /// </summary>
        private static int SlotFromKey(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith("slot-", StringComparison.Ordinal))
            {
                return -1;
            }

            return int.TryParse(
                key.Substring(5),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var slot
            )
                ? slot
                : -1;
        }

        /// <summary>
        /// Replaces characters that are invalid in file names with underscores. For example, slot-2
        /// maps to saves/benches-slot-2.json, and an empty key maps to benches-unknown.json.
        /// </summary>
        private static string ProfilePath(string key)
        {
            var safe = string.IsNullOrEmpty(key) ? "unknown" : key;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }
            return Path.Combine(SavesDirectory, "benches-" + safe + ".json");
        }

        /// <summary>
        /// The old ledger must be saved before the key changes, because SaveCurrentProfile writes
        /// to IndexPath, which follows the active key. It passes false because GameManager already
        /// reports the new key, so its play time is no longer the outgoing slot's.
        /// </summary>
        private void SwitchProfile(string key)
        {
            var nextKey = key ?? string.Empty;
            if (string.Equals(_activeProfileKey, nextKey, StringComparison.Ordinal))
            {
                return;
            }

            _switchingProfile = true;
            try
            {
                if (HasActiveProfile)
                {
                    SaveCurrentProfile(false);
                }

                _activeProfileKey = nextKey;
                // Memory is cleared before loading, so a missing or unreadable file leaves an
                // empty ledger.
                ResetInMemory();

                if (!HasActiveProfile)
                {
                    BenchScanPlugin.Log?.LogInfo(
                        "Bench memory: no active save; ledger is empty."
                    );
                    return;
                }

                SaveSlot = SlotFromKey(_activeProfileKey);
                var path = IndexPath;
                if (File.Exists(path))
                {
                    var data = ReadIndex(path);
                    if (data != null)
                    {
                        Apply(data);
                        // Recomputed because Apply copies SaveSlot from the file.
                        SaveSlot = SlotFromKey(_activeProfileKey);
                        // For example, a file with LastPlayTime 5000 s against a live 600 s: 600 +
                        // 300 < 5000, so the old ledger is archived and an empty one is written.
                        if (ShouldArchiveAsNewSave(data))
                        {
                            ArchiveAndClear(path, data.LastPlayTime);
                            SaveCurrentProfile();
                        }
                        else
                        {
                            BenchScanPlugin.Log?.LogInfo(
                                $"Bench memory: loaded save {_activeProfileKey}, {Benches.Count} entries from {path}."
                            );
                        }
                    }
                    else
                    {
                        BenchScanPlugin.Log?.LogWarning(
                            $"Bench memory: could not read {path}; starting empty."
                        );
                    }
                    // Passing true archives the legacy file unread; an unreadable slot file counts
                    // as existing here too.
                    HandleLegacyOnFirstProfile(true);
                }
                else
                {
                    HandleLegacyOnFirstProfile(false);
                    BenchScanPlugin.Log?.LogInfo(
                        $"Bench memory: new save {_activeProfileKey}; starting with all benches locked."
                    );
                }
            }
            finally
            {
                // Cleared in finally, so an exception during the switch does not leave
                // EnsureActiveProfile stuck.
                _switchingProfile = false;
            }
        }

        /// <summary>
        /// Repeats SwitchProfile's loading steps for the given key. A missing or unreadable file
        /// leaves the current in-memory rows in place.
        /// </summary>
        private void LoadProfileFile(string key)
        {
            var profilePath = ProfilePath(key);
            if (!File.Exists(profilePath))
            {
                HandleLegacyOnFirstProfile(false);
                BenchScanPlugin.Log?.LogInfo(
                    $"Bench memory: no file for {key}; starting with all benches locked."
                );
                return;
            }

            var data = ReadIndex(profilePath);
            if (data == null)
            {
                BenchScanPlugin.Log?.LogWarning(
                    $"Bench memory: could not read {profilePath}; starting empty."
                );
                HandleLegacyOnFirstProfile(true);
                return;
            }

            Apply(data);
            SaveSlot = SlotFromKey(key);
            if (ShouldArchiveAsNewSave(data))
            {
                ArchiveAndClear(profilePath, data.LastPlayTime);
                SaveCurrentProfile();
            }
            else
            {
                BenchScanPlugin.Log?.LogInfo(
                    $"Bench memory: loaded save {key}, {Benches.Count} entries from {profilePath}."
                );
            }
            HandleLegacyOnFirstProfile(true);
        }

        /// <summary>
        /// Settles the legacy benches.json once. It is archived unread when the slot already has a
        /// ledger file or the live play time is at most 300 s. Otherwise it is imported into this
        /// slot, saved and renamed with a .migrated- timestamp. An unreadable legacy file stays
        /// where it is, and the once-only flag is already set.
        /// </summary>
        private void HandleLegacyOnFirstProfile(bool profileFileExists)
        {
            if (_legacyMigrationChecked || !HasActiveProfile)
            {
                return;
            }

            _legacyMigrationChecked = true;
            if (!File.Exists(LegacyIndexPath))
            {
                return;
            }

            if (profileFileExists)
            {
                ArchiveLegacyWithoutImport("this profile already has a ledger");
                return;
            }

            if (CurrentPlayTime() <= NewSavePlayTimeMarginSeconds)
            {
                ArchiveLegacyWithoutImport("the active save looks new");
                return;
            }

            var data = ReadIndex(LegacyIndexPath);
            if (data == null)
            {
                return;
            }

            // Apply takes over the legacy rows and slot number; SaveCurrentProfile then recomputes
            // the slot and writes only fixed and placed benches.
            Apply(data);
            SaveCurrentProfile();
            try
            {
                // Keep the legacy file as an archived copy instead of deleting it.
                var archivePath =
                    LegacyIndexPath
                    + ".migrated-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(LegacyIndexPath, archivePath);
                BenchScanPlugin.Log?.LogInfo(
                    $"Bench memory: migrated legacy benches.json to {_activeProfileKey}; old file kept at {archivePath}."
                );
            }
            catch (Exception error)
            {
                BenchScanPlugin.Log?.LogWarning(
                    "Bench memory: legacy file was copied to "
                        + IndexPath
                        + ", but could not be renamed: "
                        + error.Message
                );
            }
        }

        /// <summary>
        /// Renames the file rather than deleting it. On failure the file stays, and the migration
        /// flag stops another attempt in this process.
        /// </summary>
        private void ArchiveLegacyWithoutImport(string reason)
        {
            try
            {
                var archivePath =
                    LegacyIndexPath
                    + ".legacy-skipped-"
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(LegacyIndexPath, archivePath);
                BenchScanPlugin.Log?.LogInfo(
                    $"Bench memory: legacy benches.json not imported ({reason}); archived at {archivePath}."
                );
            }
            catch (Exception error)
            {
                BenchScanPlugin.Log?.LogWarning(
                    "Bench memory: legacy benches.json was not imported, but could not be archived: "
                        + error.Message
                );
            }
        }

        /// <summary>
        /// Adopts a deserialized ledger's fields as this instance's state, taking over its list
        /// object directly; a null list becomes an empty one.
        /// </summary>
        private void Apply(BenchIndex data)
        {
            GameVersion = data.GameVersion ?? string.Empty;
            SaveSlot = data.SaveSlot;
            LastPlayTime = data.LastPlayTime;
            Benches = data.Benches ?? new List<BenchEntry>();

            // Trap benches are never kept as bench data.
            Benches.RemoveAll(entry => entry != null && entry.IsTrapBench);

            // Rows without an object or position are treated as catalog-only.
            foreach (var entry in Benches)
            {
                // For example, an undiscovered row with no BenchObject at (0,0,0) becomes
                // catalog-only and is then left out of saves.
                if (
                    entry != null
                    && !entry.CatalogOnly
                    && !entry.Discovered
                    && string.IsNullOrEmpty(entry.BenchObject)
                    && entry.X == 0f
                    && entry.Y == 0f
                    && entry.Z == 0f
                )
                {
                    entry.CatalogOnly = true;
                }
            }

            // Benches was replaced, so the lookup must be rebuilt.
            _byKey = null;
        }

        /// <summary>
        /// A file with no recorded play time is never archived. If the live play time is 0, any
        /// file past 300 s is archived. Otherwise the live value plus 300 must still be below the
        /// stored one: 100 + 300 &lt; 1000 archives, while 800 + 300 ≥ 1000 keeps the file.
        /// </summary>
        private bool ShouldArchiveAsNewSave(BenchIndex data)
        {
            if (data == null || data.LastPlayTime <= 0f)
            {
                return false;
            }

            var currentPlayTime = CurrentPlayTime();
            if (currentPlayTime <= 0f)
            {
                return data.LastPlayTime > NewSavePlayTimeMarginSeconds;
            }
            return currentPlayTime + NewSavePlayTimeMarginSeconds < data.LastPlayTime;
        }

        /// <summary>
        /// Memory is cleared even when the rename fails, so the caller's following save then
        /// overwrites the old file with an empty ledger.
        /// </summary>
        private void ArchiveAndClear(string path, float oldPlayTime)
        {
            try
            {
                var archive = path + ".newgame-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(path, archive);
                BenchScanPlugin.Log?.LogInfo(
                    $"Bench memory: playTime {CurrentPlayTime():F0}s is lower than saved {oldPlayTime:F0}s; "
                        + $"new save in {_activeProfileKey}, old memory archived to {archive}."
                );
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning(
                    $"Bench memory: could not archive old save memory: {ex.Message}"
                );
            }
            Benches.Clear();
            _byKey = null;
        }

        /// <summary>
        /// Errors are logged, not thrown, so callers carry on with the in-memory ledger.
        /// </summary>
        private void SaveCurrentProfile(bool updatePlayTime = true)
        {
            if (!HasActiveProfile)
            {
                return;
            }

            try
            {
                if (!Directory.Exists(SavesDirectory))
                {
                    Directory.CreateDirectory(SavesDirectory);
                }
                // Taken from the active key, not from whatever Apply loaded.
                SaveSlot = SlotFromKey(_activeProfileKey);
                if (updatePlayTime)
                {
                    LastPlayTime = CurrentPlayTime();
                }

                // Catalog rows are not written into the save file.
                var persisted = new List<BenchEntry>();
                foreach (var entry in Benches)
                {
                    if (entry == null || entry.IsTrapBench || IsCatalogOnly(entry))
                    {
                        continue;
                    }

                    // Only fixed benches and BenchScan-placed benches are persisted.
                    if (
                        FixedBenchTable.Instance.ContainsFixedEntry(entry)
                        || IsPlacedBenchEntry(entry)
                    )
                    {
                        persisted.Add(entry);
                    }
                }
                // A fresh BenchIndex acts only as the JSON wrapper; its private and JsonIgnore
                // members are not written.
                var wrapper = new BenchIndex
                {
                    GameVersion = GameVersion,
                    SaveSlot = SaveSlot,
                    LastPlayTime = LastPlayTime,
                    Benches = persisted,
                };
                var json = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
                var path = IndexPath;
                // The JSON goes to a .tmp file first and is then swapped in, so a failed write
                // leaves the previous ledger file intact.
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json);
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning(
                    "Failed to save per-save bench index: " + ex.Message
                );
            }
        }

        /// <summary>
        /// Returns null, after logging, on any read or parse error; a file holding JSON null also
        /// yields null.
        /// </summary>
        private static BenchIndex ReadIndex(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<BenchIndex>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning(
                    "Failed to read bench index " + path + ": " + ex.Message
                );
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when there is no GameManager or PlayerData. ShouldArchiveAsNewSave treats 0 as
        /// unknown, and the legacy migration treats it as a young save.
        /// </summary>
        private static float CurrentPlayTime()
        {
            var gm = GameManager.instance;
            var playerData = gm == null ? null : gm.playerData;
            return playerData == null ? 0f : playerData.playTime;
        }

        /// <summary>
        /// A discovered row is never catalog-only. Otherwise the flag decides, or the same test
        /// Apply uses: no object name and an all-zero position.
        /// </summary>
        private static bool IsCatalogOnly(BenchEntry entry)
        {
            return entry != null
                && !entry.Discovered
                && (
                    entry.CatalogOnly
                    || (
                        string.IsNullOrEmpty(entry.BenchObject)
                        && entry.X == 0f
                        && entry.Y == 0f
                        && entry.Z == 0f
                    )
                );
        }

        /// <summary>
        /// Any one sign is enough: the placed object name or marker text in any letter case, or a
        /// SortOrder of 100000 or more.
        /// </summary>
        private static bool IsPlacedBenchEntry(BenchEntry entry)
        {
            return entry != null
                && (
                    string.Equals(
                        entry.BenchObject,
                        "BenchScan_PlacedBench",
                        StringComparison.OrdinalIgnoreCase
                    )
                    || string.Equals(
                        entry.Marker,
                        "BenchScan Placed Bench",
                        StringComparison.OrdinalIgnoreCase
                    )
                    || entry.SortOrder >= 100000
                );
        }

        /// <summary>
        /// Also drops the lookup, so ByKey rebuilds from the new empty list.
        /// </summary>
        private void ResetInMemory()
        {
            Benches = new List<BenchEntry>();
            GameVersion = string.Empty;
            SaveSlot = -1;
            LastPlayTime = 0f;
            _byKey = null;
        }
    }
}
