using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AlleVio;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the real plugin on the stand-ins as example/ does, in a config folder of its own.
public class PluginTests : IDisposable
{
    private const string Id = "syvevex.servermessages";
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private AlleVioPlugin _plugin;

    public PluginTests()
    {
        // Set before any Load so the plugin reads and writes its files only in this test's folder.
        Paths.ConfigPath = _dir;
        // Log lines and RPC sends are printed, and the assertions read them from here.
        Console.SetOut(_out);
    }

    public void Dispose()
    {
        // Harmony patches are process-wide, so each test removes its own before the next one loads
        // the plugin again.
        new Harmony(Id).UnpatchAll(Id);
        Console.SetOut(_console);
        Directory.Delete(_dir, true);
    }

    private string Output => _out.ToString();
    private string FilePath(string name) => Path.Combine(_dir, name);
    private void Write(string name, params string[] lines) => File.WriteAllLines(FilePath(name), lines);
    /// <summary>
    /// Trimming '\r' lets whole-line matches work with either line ending.
    /// </summary>
    private string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    private int Count(string text) => Lines.Count(l => l == text);

    // A file the admin edits during a run, stamped later than the plugin's last read of it.
    private void Edit(string name, params string[] lines)
    {
        Write(name, lines);
        // A stamp a minute ahead makes the edit count as newer even when it lands in the same
        // clock tick as the last read.
        File.SetLastWriteTimeUtc(FilePath(name), DateTime.UtcNow.AddMinutes(1));
    }

    // Loads the plugin as the loader does (unloading an earlier one), then starts the game.
    private void Load(bool server = true)
    {
        new Harmony(Id).UnpatchAll(Id);
        _plugin = new AlleVioPlugin();
        _plugin.SendMessage("Awake");
        new ZNet(server);
        new ZRoutedRpc(server);
        new MessageHud();
        // The welcome and reload delays are timed from zero on each load.
        Time.time = 0f;
    }

    private void Frame(float dt)
    {
        Time.time += dt;
        Time.deltaTime = Time.unscaledDeltaTime = dt;
        _plugin.SendMessage("Update");
        MessageHud.instance.SendMessage("Update");
    }

    private static void Join(string name, long uid)
    {
        var rpc = new ZRpc();
        ZNet.instance.Connect(rpc);
        ZNet.instance.RPC_PeerInfo(rpc, uid, name);
    }

    [Fact]
    public void LoadWritesDefaultsKeepsExistingFilesAndWelcomesAfterFiveSeconds()
    {
        Load();
        Assert.Contains("[Info   :AlleVio] AlleVio v1.6.2 loaded.", Output);
        Assert.Contains("17:30 Server restarts in 60 minutes.", File.ReadAllLines(FilePath("syvevex_messages.txt")));
        Assert.Contains("Welcome to SYVEVEX, {name}!", File.ReadAllLines(FilePath("syvevex_welcome.txt")));
        string[] jokes = File.ReadAllLines(FilePath("syvevex_jokes.txt")).Where(l => !l.StartsWith("#")).ToArray();
        Assert.Equal(3, jokes.Length);

        Join("Ann", 5);
        // 4.9 s is just short of the five-second welcome delay; the next 0.2 s passes it.
        Frame(4.9f);
        Assert.DoesNotContain("RPC SYVEVEX_Msg", Output);
        Frame(0.2f);
        string[] lines = Lines;
        int sent = Array.IndexOf(lines, "RPC SYVEVEX_Msg to 5: Welcome to SYVEVEX, Ann!");
        Assert.Contains(lines[sent + 1], jokes);

        Write("syvevex_messages.txt", "# mine");
        Load();
        Assert.Equal("# mine", File.ReadAllText(FilePath("syvevex_messages.txt")).Trim());
    }

    [Fact]
    public void ScheduleSendsDueLineOnceOnServerOnlyAndSkipsBadLines()
    {
        string now = DateTime.Now.ToString("HH:mm:ss");
        // Only the two lines stamped with the current time are loaded; "7pm Party" is rejected
        // with a warning.
        Write("syvevex_messages.txt", "# comment", "", now + " Hello all", "7pm Party", "12:00", now + " Hello again");
        Load(server: false);
        Assert.Contains("[Warning:AlleVio] Could not parse schedule line: 7pm Party", Output);
        Assert.Contains("Loaded 2 scheduled message(s)", Output);

        Frame(1f);
        Assert.Equal(0, Count("RPC SYVEVEX_Msg to everybody: Hello all"));
        // A client sends nothing; once it is a server, the due lines go out once, and the second
        // frame shows they are not repeated.
        new ZNet(true);
        Frame(1f);
        Frame(1f);
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to everybody: Hello all"));
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to everybody: Hello again"));
    }

    [Fact]
    public void HotReloadAppliesOnlyAfterTenSeconds()
    {
        Load();
        Edit("syvevex_messages.txt", DateTime.Now.ToString("HH:mm:ss") + " Reloaded");
        Frame(10f);
        Assert.Equal(0, Count("RPC SYVEVEX_Msg to everybody: Reloaded"));
        // 10 s exactly is not enough; 10.5 s is past the reload wait.
        Frame(0.5f);
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to everybody: Reloaded"));
    }

    [Fact]
    public void WelcomeGoesToThatPeerWithNameAndNothingWhenBothAreBlank()
    {
        Write("syvevex_welcome.txt", "soon", "Hi {name}");
        Write("syvevex_jokes.txt", "# none");
        Load();
        Join("Bob", 7);
        Join("Ann", 42);
        Frame(4.9f);
        Assert.DoesNotContain("RPC SYVEVEX_Msg", Output);
        Frame(0.2f);
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to 42: Hi Ann"));
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to 7: Hi Bob"));

        // With this welcome file and a jokes file holding only a comment, a new peer gets no
        // message.
        Edit("syvevex_welcome.txt", "0");
        // 11 s lets the edit be picked up first.
        Frame(11f);
        Join("Cy", 9);
        Frame(1f);
        Assert.DoesNotContain("RPC SYVEVEX_Msg to 9", Output);
    }

    [Fact]
    public void JokesRotateWithoutRepeatAndTheSavedIndexSurvivesARestart()
    {
        string[] jokes = Enumerable.Range(1, 8).Select(i => "J" + i).ToArray();
        Write("syvevex_welcome.txt", "0");
        Write("syvevex_jokes.txt", jokes);
        Load();
        for (int uid = 1; uid <= 16; uid++)
        {
            Join("P", uid);
            // The index is saved after every join: two jokes sent gives "2".
            if (uid == 2) Assert.Equal("2", File.ReadAllText(FilePath("syvevex_joke_index.txt")));
        }
        Frame(0.1f);
        string[] sent = Lines.Where(l => l.StartsWith("RPC")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
        Assert.Equal(jokes, sent.Take(8).Order());
        Assert.Equal(jokes, sent.Skip(8).Order());
        Assert.NotEqual(sent.Take(8), sent.Skip(8)); // reshuffled for the next pass
        Assert.Equal("0", File.ReadAllText(FilePath("syvevex_joke_index.txt")));

        File.WriteAllText(FilePath("syvevex_joke_index.txt"), "13");
        Load();
        Join("Q", 17);
        // With 8 jokes, 13 wraps to 5; sending that joke saves 6.
        Assert.Equal("6", File.ReadAllText(FilePath("syvevex_joke_index.txt"))); // 13 wrapped to 5, then on
    }

    [Fact]
    public void ServerMessageIsHeldCentredAndOtherSendersAreIgnored()
    {
        Load();
        FieldInfo timer = typeof(MessageHud).GetField("m_msgQueueTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        ZRoutedRpc.instance.ReceiveRoutedRPC(99, "SYVEVEX_Msg", "Spam");
        ZRoutedRpc.instance.ReceiveRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "SYVEVEX_Msg", "Notice");
        Assert.DoesNotContain("Spam", Output);
        Assert.Contains("HUD centre shows: Notice", Output);
        // After 20 s the HUD timer is still above zero, so the server message stays shown.
        for (int i = 0; i < 20; i++) Frame(1f);
        Assert.DoesNotContain("HUD centre cleared", Output);
        Assert.True((float)timer.GetValue(MessageHud.instance) > 0f);
    }

    [Fact]
    public void BroadcastGoesToEverybody()
    {
        Load();
        _plugin.Broadcast("Hi all");
        Assert.Equal(1, Count("RPC SYVEVEX_Msg to everybody: Hi all"));
    }
}
