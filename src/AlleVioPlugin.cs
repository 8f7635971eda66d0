/*
 * Runs a server-side plugin that sends players on-screen messages, driven by three text files in
 * the config directory. Each file is created with defaults if it is missing, loaded at startup and
 * reloaded when its last-write time changes. On the server, Update sends each queued welcome to
 * its own peer and broadcasts each scheduled line once per day in a 20-second window after its
 * time of day. A join is caught by the postfix on ZNet.RPC_PeerInfo, which queues the welcome text
 * plus the next joke. Every message travels over the routed RPC "SYVEVEX_Msg", registered on each
 * ZRoutedRpc as it is built; the receiver shows it in the centre only if it came from the server
 * peer, then holds it about 15 seconds by freezing the HUD timer.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AlleVio
{
    [BepInPlugin("syvevex.servermessages", "AlleVio", "1.6.2")]
    public class AlleVioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static Harmony patches can reach the welcome template, joke rotation
        /// and pending queue.
        /// </summary>
        public static AlleVioPlugin Instance;
        private Harmony _harmony;

        private string _scheduleFile;
        /// <summary>
        /// A list rather than a dictionary, so several lines may share one time of day.
        /// </summary>
        private readonly List<KeyValuePair<TimeSpan, string>> _schedule = new List<KeyValuePair<TimeSpan, string>>(); // time of day -> message
        /// <summary>
        /// Holds "time text" keys already sent since _lastCheckedDay; Update clears it when the
        /// local date changes.
        /// </summary>
        private readonly HashSet<string> _firedToday = new HashSet<string>();
        private DateTime _lastCheckedDay = DateTime.MinValue;
        /// <summary>
        /// Seconds of unscaled time since the last file-change check, reset to zero each time it
        /// passes 10.
        /// </summary>
        private float _reloadCheckTimer;
        /// <summary>
        /// Compared with != rather than &lt;, so any change of the write time, even to an older
        /// one, triggers a reload.
        /// </summary>
        private DateTime _scheduleFileWriteTime = DateTime.MinValue;

        private string _welcomeFile;
        private string _welcomeTemplate = ""; // empty = disabled
        private float _welcomeDelaySeconds = 5f;
        private DateTime _welcomeFileWriteTime = DateTime.MinValue;
        /// <summary>
        /// Filled by the peer-info patch and drained by Update once each entry's FireAt has passed.
        /// </summary>
        private readonly List<PendingWelcome> _pendingWelcomes = new List<PendingWelcome>();

        private string _jokesFile;
        private string _jokeIndexFile;
        private List<string> _jokes = new List<string>();
        private DateTime _jokesFileWriteTime = DateTime.MinValue;
        /// <summary>
        /// A position in the current shuffled order, not a particular joke; it is saved to
        /// _jokeIndexFile after each joke is handed out.
        /// </summary>
        private int _jokeIndex;
        private readonly System.Random _rng = new System.Random();

        private class PendingWelcome
        {
            /// <summary>
            /// Measured on the Time.time clock, which Update also reads.
            /// </summary>
            public float FireAt;
            public long Uid; // ZNet peer uid
            public string Text;
        }

        /// <summary>
        /// LoadJokes must run before LoadJokeIndex, because the stored index is wrapped by the joke
        /// count that LoadJokes sets.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _harmony = new Harmony("syvevex.servermessages");
            _harmony.PatchAll();
            _scheduleFile = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "syvevex_messages.txt");
            LoadSchedule();
            _welcomeFile = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "syvevex_welcome.txt");
            LoadWelcome();
            _jokesFile = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "syvevex_jokes.txt");
            _jokeIndexFile = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "syvevex_joke_index.txt");
            LoadJokes();
            LoadJokeIndex();
            Logger.LogInfo("AlleVio v1.6.2 loaded.");
        }

        /// <summary>
        /// Rebuilds the joke list from scratch, keeping trimmed non-blank lines that do not start
        /// with #, and shuffles it, so after any reload the saved index points into a new random
        /// order.
        /// </summary>
        private void LoadJokes()
        {
            _jokes.Clear();

            if (!File.Exists(_jokesFile))
            {
                File.WriteAllLines(_jokesFile, new[]
                {
                    "# One joke per line. Shown one at a time to each joining player,",
                    "# in order, looping back to the top when the list runs out.",
                    "# Lines starting with # are ignored. Edit and save - picked up automatically.",
                    "Why did the skeleton go to the party alone? He had no body to go with.",
                    "I'd tell you a joke about Odin, but you might not get the reference.",
                    "Why don't trolls share? They're boulder than that."
                });
            }

            foreach (string raw in File.ReadAllLines(_jokesFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                _jokes.Add(line);
            }

            Shuffle(_jokes);
            _jokesFileWriteTime = File.GetLastWriteTimeUtc(_jokesFile);
            Logger.LogInfo("Loaded " + _jokes.Count + " joke(s) from " + _jokesFile + " (shuffled)");

            // Example: with 3 jokes and an index of 5 left from a longer list, the index drops to
            // 0 rather than wrapping to 2.
            if (_jokeIndex >= _jokes.Count) _jokeIndex = 0;
        }

        /// <summary>
        /// Fisher-Yates shuffle in place: each slot i, from the last down to 1, is swapped with a
        /// random slot in 0..i; lists of 0 or 1 items are left as they are.
        /// </summary>
        private void Shuffle(List<string> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                string t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }

        /// <summary>
        /// Negative or unparsable stored values, and any read error, leave the index at 0.
        /// </summary>
        private void LoadJokeIndex()
        {
            _jokeIndex = 0;
            try
            {
                if (File.Exists(_jokeIndexFile))
                {
                    string raw = File.ReadAllText(_jokeIndexFile).Trim();
                    if (int.TryParse(raw, out int storedIndex) && storedIndex >= 0)
                    {
                        _jokeIndex = storedIndex;
                    }
                }
            }
            catch { }
            // Example: a stored 7 with 3 jokes becomes 1; with no jokes the stored value is kept
            // and LoadJokes clamps it when jokes appear.
            if (_jokes.Count > 0) _jokeIndex %= _jokes.Count;
        }

        // Returns the next joke in order, advancing the persisted index. Loops back to the
        // top automatically (and reshuffles) when the joke list runs out.
        private string GetNextJoke()
        {
            // A null return tells the peer-info patch to send the welcome without a joke.
            if (_jokes.Count == 0) return null;

            string next = _jokes[_jokeIndex];
            _jokeIndex++;
            if (_jokeIndex >= _jokes.Count)
            {
                _jokeIndex = 0;
                // Reshuffling each time the list wraps gives every full cycle a new order.
                Shuffle(_jokes);
            }

            // A failed write is ignored; the in-memory index still advances, so only a restart
            // would repeat jokes.
            try { File.WriteAllText(_jokeIndexFile, _jokeIndex.ToString()); } catch { }
            return next;
        }

        /// <summary>
        /// Only the first two kept lines matter: the delay, then the template. An unparsable delay
        /// falls back to 5 seconds, and with a single line the template stays empty, which turns
        /// the welcome off while jokes still go out.
        /// </summary>
        private void LoadWelcome()
        {
            if (!File.Exists(_welcomeFile))
                File.WriteAllLines(_welcomeFile, new[]
                {
                    "# SYVEVEX welcome message, shown only to the player who just joined.",
                    "# {name} is replaced with the player's character name.",
                    "# First line = delay in seconds after connecting before it's shown.",
                    "# Second line = the message. Edit and save - picked up automatically.",
                    "5",
                    "Welcome to SYVEVEX, {name}!"
                });

            var data = new List<string>();
            foreach (string raw in File.ReadAllLines(_welcomeFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                data.Add(line);
            }

            // Reset before parsing, so lines removed from the file go back to the defaults on
            // reload.
            _welcomeDelaySeconds = 5f;
            _welcomeTemplate = "";
            if (data.Count >= 1) _welcomeDelaySeconds = float.TryParse(data[0], out float d) ? d : 5f;
            if (data.Count >= 2) _welcomeTemplate = data[1];

            _welcomeFileWriteTime = File.GetLastWriteTimeUtc(_welcomeFile);
            Logger.LogInfo("Welcome message loaded (delay " + _welcomeDelaySeconds + "s): " + _welcomeTemplate);
        }

        /// <summary>
        /// Each kept line is split at its first space; the left part goes through
        /// TimeSpan.TryParse, so "17:30 Server restarts" becomes 17:30:00 with the text "Server
        /// restarts".
        /// </summary>
        private void LoadSchedule()
        {
            _schedule.Clear();

            if (!File.Exists(_scheduleFile))
                File.WriteAllLines(_scheduleFile, new[]
                {
                    "# AlleVio",
                    "# One line per message: HH:mm message text  (24-hour, this machine's local time)",
                    "# Lines starting with # are ignored. Edit and save - picked up automatically, no restart needed.",
                    "17:30 Server restarts in 60 minutes.",
                    "18:29 Server restarts in 1 minute. Find somewhere safe!"
                });

            foreach (string raw in File.ReadAllLines(_scheduleFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                int space = line.IndexOf(' ');
                // A line with no space is skipped without a warning, unlike a bad time or empty
                // text below.
                if (space < 0) continue;

                string timeStr = line.Substring(0, space);
                string text = line.Substring(space + 1).Trim();
                if (TimeSpan.TryParse(timeStr, out TimeSpan t) && text.Length > 0)
                {
                    _schedule.Add(new KeyValuePair<TimeSpan, string>(t, text));
                }
                else
                {
                    Logger.LogWarning("Could not parse schedule line: " + raw);
                }
            }

            _scheduleFileWriteTime = File.GetLastWriteTimeUtc(_scheduleFile);
            Logger.LogInfo("Loaded " + _schedule.Count + " scheduled message(s) from " + _scheduleFile);
        }

        /// <summary>
        /// Clients return at once; all file checks, welcome sending and schedule firing happen only
        /// on the server.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Hot-reload the text files every ~10s if a file's last-modified time changed.
            _reloadCheckTimer += Time.unscaledDeltaTime;
            // If a file is deleted, File.GetLastWriteTimeUtc gives a placeholder time that differs
            // from the saved stamp, so the matching loader writes the default file again. An
            // exception skips the rest of that check until the next 10-second pass.
            if (_reloadCheckTimer > 10f)
            {
                _reloadCheckTimer = 0f;
                try
                {
                    DateTime schedStamp = File.GetLastWriteTimeUtc(_scheduleFile);
                    if (schedStamp != _scheduleFileWriteTime) LoadSchedule();

                    DateTime welcomeStamp = File.GetLastWriteTimeUtc(_welcomeFile);
                    if (welcomeStamp != _welcomeFileWriteTime) LoadWelcome();

                    DateTime jokesStamp = File.GetLastWriteTimeUtc(_jokesFile);
                    if (jokesStamp != _jokesFileWriteTime) LoadJokes();
                }
                catch { }
            }

            // Send any welcome messages whose delay has elapsed - straight over RPC to
            // just the matching player's connection, so only they see it (not a broadcast).
            if (_pendingWelcomes.Count > 0)
            {
                // Rebuilt into a new list rather than removed during the foreach; a sent entry is
                // dropped whether or not that peer is still connected.
                var remaining = new List<PendingWelcome>();
                foreach (var pw in _pendingWelcomes)
                {
                    if (Time.time >= pw.FireAt)
                    {
                        Logger.LogInfo("Sending welcome to peer " + pw.Uid + ": " + pw.Text);
                        ZRoutedRpc.instance.InvokeRoutedRPC(pw.Uid, "SYVEVEX_Msg", pw.Text);
                    }
                    else
                    {
                        remaining.Add(pw);
                    }
                }
                _pendingWelcomes.Clear();
                _pendingWelcomes.AddRange(remaining);
            }

            // Local clock, matching the HH:mm note in the schedule file; the first call always
            // clears the set, since _lastCheckedDay starts at DateTime.MinValue.
            DateTime now = DateTime.Now;
            if (now.Date != _lastCheckedDay)
            {
                _firedToday.Clear();
                _lastCheckedDay = now.Date;
            }

            TimeSpan tod = now.TimeOfDay;
            foreach (var entry in _schedule)
            {
                // The time of day and the text are the key, so two lines with the same time each
                // fire once that day.
                string key = entry.Key + " " + entry.Value;
                if (_firedToday.Contains(key)) continue;

                // Fire within the first 20 seconds past the scheduled time
                if (tod >= entry.Key && tod < entry.Key + TimeSpan.FromSeconds(20))
                {
                    Broadcast(entry.Value);
                    _firedToday.Add(key);
                }
            }
        }

        /// <summary>
        /// Passes 0 as the target instead of a peer uid, unlike the per-player welcome send in
        /// Update.
        /// </summary>
        public void Broadcast(string text)
        {
            if (ZRoutedRpc.instance == null) return;
            Logger.LogInfo("Broadcasting: " + text);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SYVEVEX_Msg", text);
        }

        private const float HoldSeconds = 15f;
        /// <summary>
        /// Written by the RPC handler and read by the UpdateMessage prefix; each message received
        /// restarts the 15-second hold.
        /// </summary>
        private static float _holdUntil;

        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
        private static class ZRoutedRpc_Ctor_Patch
        {
            // Registering in a constructor postfix gives every ZRoutedRpc, on server or client, a
            // handler for the message name before any message arrives.
            private static void Postfix(ZRoutedRpc __instance)
            {
                __instance.Register<string>("SYVEVEX_Msg", RPC_SYVEVEX_Msg);
            }
        }

        private static void RPC_SYVEVEX_Msg(long sender, string text)
        {
            if (MessageHud.instance == null) return;
            // Messages from any sender other than the server peer are dropped.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            _holdUntil = Time.time + HoldSeconds;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, false);

            try
            {
                // The private field is looked up once and cached; if it cannot be found, or access
                // throws, the message is still shown, just without the longer timer.
                if (_msgQueueTimerField == null)
                {
                    _msgQueueTimerField = typeof(MessageHud).GetField("m_msgQueueTimer", BindingFlags.NonPublic | BindingFlags.Instance);
                }

                if (_msgQueueTimerField != null)
                {
                    float current = (float)_msgQueueTimerField.GetValue(MessageHud.instance);
                    // Only raises the timer to 15, never lowers a larger value.
                    if (current < HoldSeconds) _msgQueueTimerField.SetValue(MessageHud.instance, HoldSeconds);
                }
            }
            catch { }
        }

        private static FieldInfo _msgQueueTimerField;

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZNet_RPC_PeerInfo_Patch
        {
            /// <summary>
            /// Finds the peer whose connection matches the rpc that sent its info; with no match
            /// nothing is queued and no joke is used.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (__instance == null || !__instance.IsServer()) return;
                if (Instance == null) return;

                ZNetPeer peer = null;
                foreach (var p in __instance.GetPeers())
                {
                    if (p.m_rpc == rpc)
                    {
                        peer = p;
                        break;
                    }
                }
                if (peer == null) return;

                string name = string.IsNullOrEmpty(peer.m_playerName) ? "" : peer.m_playerName;
                string welcomeText = Instance._welcomeTemplate.Length > 0
                    ? Instance._welcomeTemplate.Replace("{name}", name)
                    : "";

                // Next joke in the rotation, appended under the welcome (or shown on its
                // own if the welcome file was left blank) so jokes and welcomes can run
                // independently of each other.
                string joke = Instance.GetNextJoke();
                if (!string.IsNullOrEmpty(joke))
                {
                    // Example: the template "Welcome to SYVEVEX, {name}!" plus a joke sends two
                    // lines, the welcome with the name filled in and the joke below it.
                    welcomeText = welcomeText.Length > 0 ? welcomeText + "\n" + joke : joke;
                }

                // Nothing is queued when both the welcome and the joke are empty.
                if (welcomeText.Length == 0) return;

                Instance._pendingWelcomes.Add(new PendingWelcome
                {
                    FireAt = Time.time + Instance._welcomeDelaySeconds,
                    Uid = peer.m_uid,
                    Text = welcomeText
                });
            }
        }

        // Freeze the message timer while a server message is being held on screen.
        [HarmonyPatch(typeof(MessageHud), "UpdateMessage")]
        private static class MessageHud_UpdateMessage_Patch
        {
            private static void Prefix(ref float dt)
            {
                // With dt at zero, the HUD's timer-based updates stop advancing until _holdUntil
                // passes.
                if (Time.time < _holdUntil) dt = 0f;
            }
        }
    }
}
