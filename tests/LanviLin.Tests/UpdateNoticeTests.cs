/*
 * Serves the plugin's update check from a local HTTP listener and tests what the plugin logs and
 * tells. Requests for the update host go to Base plus a case name, so each case's requests are
 * counted and answered under their own first path segment. Restart puts a new UpdateNotice into
 * the plugin's private field and runs its check to the end as a coroutine; Dispose then puts back
 * one that has not checked. Told reads the top-left messages shown after a join.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace LanviLin.Tests;

// Answers the update check on this machine in place of cybedex.com: each case under a path of its own.
internal static class UpdateServer
{
    /// <summary>
    /// The only path that is answered, after "/" and the case name; any other path gets a 404 with
    /// an empty body.
    /// </summary>
    private const string File = "/updates/seneal-ui-unlocker.json";
    private static readonly HttpListener Listener = new HttpListener();
    private static readonly string Base;
    /// <summary>
    /// Answers and Hits are shared with the serving thread, and both are guarded by the lock on
    /// Hits.
    /// </summary>
    private static readonly Dictionary<string, (int Status, string Body)> Answers = new Dictionary<string, (int, string)>();
    private static readonly Dictionary<string, int> Hits = new Dictionary<string, int>();
    private static readonly FieldInfo Notice = typeof(Plugin).GetField("_notice", BindingFlags.NonPublic | BindingFlags.Instance);

    static UpdateServer()
    {
        // A free port is found by binding port 0 and stopping, and then the listener takes that
        // port; the thread is a background thread, so it does not keep the process alive.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = "http://127.0.0.1:" + port;
        Listener.Prefixes.Add(Base + "/");
        Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    // Before any test loads the plugin, so its check at load is answered here too.
    [ModuleInitializer]
    internal static void Point() => UnityWebRequest.LocalHosts["cybedex.com"] = Base + "/start";

    private static void Serve()
    {
        while (true)
        {
            HttpListenerContext context = Listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            // For "/newer/updates/seneal-ui-unlocker.json" the name is "newer"; every request is
            // counted, whatever its path.
            string name = path.Split('/')[1];
            (int Status, string Body) answer = (404, "");
            lock (Hits)
            {
                Hits[name] = Asked(name) + 1;
                if (path == "/" + name + File && Answers.TryGetValue(name, out var found)) answer = found;
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.Body);
            context.Response.StatusCode = answer.Status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public static int Asked(string name)
    {
        lock (Hits) return Hits.TryGetValue(name, out int count) ? count : 0;
    }

    /// <summary>
    /// Versions("p", "2.0") gives {"versions": [{"version": "2.0"}], "page": "p"}; the values are
    /// written as given, with no escaping.
    /// </summary>
    public static string Versions(string page, params string[] versions) =>
        "{\"versions\": [" + string.Join(", ", versions.Select(v => "{\"version\": \"" + v + "\"}")) + "], \"page\": \"" + page + "\"}";

    /// <summary>Until the condition holds, frames run with real time between them for the request.</summary>
    public static void Until(Func<bool> done)
    {
        // Frames run with 5 ms sleeps until done holds or 10 seconds of real time pass; on a
        // time-out the assert fails.
        for (DateTime stop = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < stop; Thread.Sleep(5)) Engine.Step();
        Assert.True(done());
    }

    private static Plugin Plugin => (Plugin)Chainloader.PluginInfos[World.Guid].Instance;

    /// <summary>
    /// The plugin's protected Logger is read by reflection.
    /// </summary>
    private static UpdateNotice Fresh() => new UpdateNotice(World.Config,
        (ManualLogSource)typeof(BaseUnityPlugin).GetProperty("Logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin));

    /// <summary>What Awake does at a new start: a new notice checks once, now answered by this case.</summary>
    public static void Restart(string name, int status, string body)
    {
        // The answer is set before the host is pointed at the case, so the first request already
        // finds it.
        lock (Hits) Answers[name] = (status, body);
        UnityWebRequest.LocalHosts["cybedex.com"] = Base + "/" + name;
        UpdateNotice notice = Fresh();
        Notice.SetValue(Plugin, notice);
        bool done = false;
        Plugin.StartCoroutine(Then(notice.Check(), () => done = true));
        Until(() => done);
    }

    private static IEnumerator Then(IEnumerator inner, Action done)
    {
        // Yielding the inner enumerator runs it to its end within this coroutine, and only then is
        // done called.
        yield return inner;
        done();
    }

    /// <summary>A notice that has not checked, so none is left for other tests.</summary>
    public static void Clear() => Notice.SetValue(Plugin, Fresh());

    /// <summary>
    /// Only top-left messages are kept, as texts.
    /// </summary>
    public static List<string> Told() => MessageHud.instance.Shown.Where(m => m.Type == MessageHud.MessageType.TopLeft).Select(m => m.Text).ToList();
}

public class UpdateNoticeTests : IDisposable
{
    /// <summary>
    /// Every test ends with a fresh notice in the plugin, one that has not checked.
    /// </summary>
    public void Dispose() => UpdateServer.Clear();

    private static void Start()
    {
        World.Start();
        // The unlock notice is turned off so that it is not among the messages Told reads.
        World.Setting<bool>("General", "Unlock Notice").Value = false;
    }

    /// <summary>
    /// The check at load counts once under "start". The answer lists 1.2.0, 1.10.0 and "soon", and
    /// 1.10.0 is logged as newest right after the check. With a 3 second delay, nothing is told 2.8
    /// seconds after the join and both lines are told by 3.2, the page shown without its scheme or
    /// trailing slash. A second join tells nothing.
    /// </summary>
    [Fact]
    public void A_newer_version_is_told_after_the_delay_once_per_start()
    {
        Start();
        UpdateServer.Until(() => UpdateServer.Asked("start") > 0);
        Assert.Equal(1, UpdateServer.Asked("start"));
        World.Setting<float>("General", "Update Notice Delay Seconds").Value = 3f;
        // Compared as numbers (1.10 is above 1.2), and what does not parse is skipped.
        UpdateServer.Restart("newer", 200, UpdateServer.Versions("https://example.org/lanvilin/", "1.2.0", "1.10.0", "soon"));
        Assert.Contains("SeneaL UI Unlocker 1.10.0 is out (installed 1.1.0): https://example.org/lanvilin/", World.Log);

        World.Join();
        World.Wait(2.8f);
        Assert.Empty(UpdateServer.Told());
        World.Wait(0.4f);
        Assert.Equal(new[] { "SeneaL UI Unlocker 1.10.0 is out (you have 1.1.0)", "example.org/lanvilin" }, UpdateServer.Told());

        World.Leave();
        World.Join();
        World.Wait(5f);
        Assert.Empty(UpdateServer.Told());
    }

    /// <summary>
    /// The placeholders are filled in, and the newline splits the text into two messages.
    /// </summary>
    [Fact]
    public void The_text_setting_words_the_message()
    {
        Start();
        World.Setting<string>("General", "Update Notice Text").Value = "Newer: {newest}, yours: {installed}\nSee {page}";
        World.Setting<float>("General", "Update Notice Delay Seconds").Value = 0f;
        UpdateServer.Restart("text", 200, UpdateServer.Versions("https://example.org/p/", "2.0"));
        World.Join();
        World.Wait(0.2f);
        Assert.Equal(new[] { "Newer: 2.0, yours: 1.1.0", "See example.org/p" }, UpdateServer.Told());
    }

    /// <summary>
    /// An equal, an older or an unparsed version, or a 404, still makes one request but leads to
    /// nothing told or logged.
    /// </summary>
    [Theory]
    [InlineData("same", 200, "1.1.0")]
    [InlineData("older", 200, "1.0.9")]
    [InlineData("word", 200, "latest")]
    [InlineData("missing", 404, "9.0.0")]
    public void Nothing_is_told_without_a_newer_version_in_a_good_answer(string name, int status, string version)
    {
        Start();
        World.Setting<float>("General", "Update Notice Delay Seconds").Value = 0f;
        UpdateServer.Restart(name, status, UpdateServer.Versions("https://example.org/", version));
        Assert.Equal(1, UpdateServer.Asked(name));
        World.Join();
        World.Wait(1f);
        Assert.Empty(UpdateServer.Told());
        Assert.DoesNotContain(World.Log, line => line != null && line.Contains(" is out "));
    }

    /// <summary>
    /// With the notice off, the check makes no request within 200 ms.
    /// </summary>
    [Fact]
    public void Off_makes_no_request_and_keeps_a_found_version_untold()
    {
        Start();
        World.Setting<bool>("General", "Update Notice").Value = false;
        UpdateServer.Restart("off", 200, UpdateServer.Versions("https://example.org/", "3.0.0"));
        Thread.Sleep(200);
        Assert.Equal(0, UpdateServer.Asked("off"));

        // Turned off after a newer answer and before the delay.
        World.Setting<bool>("General", "Update Notice").Value = true;
        // Once turned on again, the late case finds 3.0.0; it is turned off a second after the
        // join, and then nothing is told over the next 10 seconds.
        UpdateServer.Restart("late", 200, UpdateServer.Versions("https://example.org/", "3.0.0"));
        World.Join();
        World.Wait(1f);
        World.Setting<bool>("General", "Update Notice").Value = false;
        World.Wait(10f);
        Assert.Empty(UpdateServer.Told());
    }
}
