// Jobs 1-7 run the built AudioBridge.exe under mono as a child process; job 8 goes through Program.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IxraTor;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// xUnit builds a fresh instance for each fact, so every test gets its own endpoints file and its
/// own bridge process, which Dispose kills and deletes.
/// </summary>
public class BridgeTests : IDisposable
{
    readonly string file = Path.GetTempFileName();
    readonly Process bridge;
    readonly BlockingCollection<string> stdout = new BlockingCollection<string>();
    readonly ConcurrentQueue<string> stderr = new ConcurrentQueue<string>();

    public BridgeTests()
    {
        // The seed holds a default output (spk), a second output (hp), a default input (mic) and a
        // Disabled output (hdmi), which lets tests check both state filtering and state changes.
        File.WriteAllText(file, "spk|Render|Active|*|Speakers|Onboard\nhp|Render|Active||Headphones|USB\n"
            + "mic|Capture|Active|*|Microphone|Onboard\nhdmi|Render|Disabled||HDMI|HDMI\n");
        var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AudioBridge.exe"))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The child's endpoint layer reads this variable, so the bridge sees only this temporary
        // file.
        start.EnvironmentVariables["AUDIO_ENDPOINTS"] = file;
        bridge = Process.Start(start);
        // A leading byte-order mark is dropped so that the first line compares and parses as plain
        // text.
        bridge.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.Add(e.Data.TrimStart('\uFEFF')); };
        // Unlike stdout, stderr also keeps the null that marks the end of the stream, so readers
        // of this queue check with l?.Contains.
        bridge.ErrorDataReceived += (_, e) => stderr.Enqueue(e.Data?.TrimStart('\uFEFF'));
        bridge.BeginOutputReadLine();
        bridge.BeginErrorReadLine();
        // Waiting for this log line means callbacks are registered, and the first snapshot is
        // taken, before any test rewrites the file; an earlier rewrite would already be in that
        // snapshot and never reported.
        Logged("Registered NAudio notification callbacks. Entering command loop.");
    }

    public void Dispose()
    {
        if (!bridge.HasExited) bridge.Kill();
        File.Delete(file);
    }

    /// <summary>
    /// The text goes to a side file that then replaces the original, so a 200 ms poll reads either
    /// the old or the new contents in full.
    /// </summary>
    internal static void Rewrite(string file, string text)
    {
        File.WriteAllText(file + ".new", text);
        File.Replace(file + ".new", file, null);
    }

    /// <summary>
    /// Single quotes become double quotes so requests can be written without escaping; a request
    /// cannot therefore carry a literal apostrophe.
    /// </summary>
    void Send(string request) => bridge.StandardInput.WriteLine(request.Replace('\'', '"'));

    JObject Answer()
    {
        // TryTake removes the line, so successive calls read stdout lines in order, each waiting
        // up to 10 s.
        Assert.True(stdout.TryTake(out var line, 10000), "no line on stdout");
        return JObject.Parse(line);
    }

    void Logged(string text) => Assert.True(SpinWait.SpinUntil(() => stderr.Any(l => l?.Contains(text) == true), 10000), "not logged: " + text);

    /// <summary>
    /// Joins a token's child values with spaces; an object with the values gl-odev-changed, hp,
    /// Headphones and Headphones becomes "gl-odev-changed hp Headphones Headphones".
    /// </summary>
    static string Flat(JToken token) => string.Join(" ", token.Values());

    [Fact]
    public void StartsAndEndsWithItsInput()
    {
        // The version banner must be the first stderr line; the constructor's wait guarantees the
        // queue is not empty.
        Assert.Equal("Starting Muse Window Native Audio Bridge ver. 1.0.5", stderr.First());
        // Closing stdin has to end the command loop and the process within 10 s.
        bridge.StandardInput.Close();
        Assert.True(bridge.WaitForExit(10000));
    }

    [Fact]
    public void ListsActiveEndpointsOfBothFlows()
    {
        Send("{'opcode':'get-device-list'}");
        var answer = Answer();
        Assert.Equal("get-device-list-result", (string)answer["opcode"]);
        // hdmi is absent because it is Disabled, and entries keep the file's order.
        Assert.Equal(new[] { "spk spk Speakers False True False True", "hp hp Headphones False True False False",
            "mic mic Microphone True False True False" }, answer["list"].Select(Flat));
        // Unplugged is outside the listed states, so only spk remains.
        Rewrite(file, "spk|Render|Active|*|Speakers|Onboard\nmic|Capture|Unplugged||Microphone|Onboard\n");
        Send("{'opcode':'get-device-list'}");
        Assert.Equal("spk spk Speakers False True False True", Flat(Answer()["list"].Single()));
    }

    [Fact]
    public void SetsDefaultOutputAndPushesTheChange()
    {
        Send("{'opcode':'set-gl-odev','nativeDeviceId':'hp'}");
        Assert.Equal("gl-odev-changed hp Headphones Headphones", Flat(Answer()));
        // The request reaches the endpoint file, where the star has moved to hp.
        Assert.Contains("hp|Render|Active|*|Headphones", File.ReadAllText(file));
        Send("{'opcode':'set-gl-odev','nativeDeviceId':'nothing'}");
        // An unknown ID and a missing ID only log; neither writes to stdout.
        Logged("message='Device not found.'");
        Send("{'opcode':'set-gl-odev'}");
        Logged("set-gl-odev got deviceId='' but is null; no-op.");
    }

    [Fact]
    public void TriggerPushesTheDefaultOutput()
    {
        Send("{'opcode':'trigger-gl-odev-changed'}");
        Assert.Equal("gl-odev-changed spk Speakers Speakers", Flat(Answer()));
    }

    [Fact]
    public void ListsDisplays()
    {
        Send("{'opcode':'get-all-displays'}");
        var answer = Answer();
        Assert.Equal("get-all-displays-result", (string)answer["opcode"]);
        Assert.Equal("0 0 1280 720", Flat(answer["list"].Single()));
    }

    [Fact]
    public void ReportsEndpointChangesOfTheSystem()
    {
        // One rewrite changes everything at once: spk is renamed, the output default moves to hp,
        // mic is replaced by line as input default, and hdmi turns Active, so a single poll raises
        // every callback checked below.
        Rewrite(file, "spk|Render|Active||Speakers 2|Onboard\nhp|Render|Active|*|Headphones|USB\n"
            + "line|Capture|Active|*|Line In|Onboard\nhdmi|Render|Active||HDMI|HDMI\n");
        // The output default's move is the only stdout line; the input default's move is only
        // logged, and the final check shows nothing else was written.
        Assert.Equal("gl-odev-changed hp Headphones Headphones", Flat(Answer()));
        Logged("OnPropertyValueChanged: pwstrDeviceId=spk");
        Logged("OnDeviceAdded: pwstrDeviceId=line");
        Logged("OnDeviceRemoved: deviceId=mic");
        Logged("OnDeviceStateChanged: deviceId=hdmi, newState=Active");
        Logged("OnDefaultDeviceChanged: could not resolve defaultDeviceId=line.");
        Assert.Empty(stdout);
    }

    [Fact]
    public void SkipsBadLinesAndUnknownOpcodes()
    {
        Send("not json");
        // Neither bad JSON nor an unknown opcode answers, so the trigger's reply being the next
        // line shows both were skipped and the loop kept running.
        Logged("An error occurred while parsing line='not json'");
        Send("{'opcode':'no-such-opcode'}");
        Send("{'opcode':'trigger-gl-odev-changed'}");
        Assert.Equal("gl-odev-changed", (string)Answer()["opcode"]);
    }
}

/// <summary>
/// The test object itself is the notification client and records only additions and default
/// changes.
/// </summary>
public class ProgramTests : IMMNotificationClient
{
    readonly BlockingCollection<string> events = new BlockingCollection<string>();

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => events.Add($"{flow} {role} {defaultDeviceId}");
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => events.Add("added " + pwstrDeviceId);
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { }
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    [Fact]
    public void CallerClientGetsEventsOnlyWhileRegistered()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "a|Render|Active|*|A|A\n");
        // Program runs in this process, so its endpoint layer reads this file through the
        // process-wide variable.
        Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS", file);
        var program = new Program();
        Assert.Equal(0, program.RegisterEndpointNotificationCallback(this));
        BridgeTests.Rewrite(file, "a|Render|Active||A|A\nb|Render|Active|*|B|B\n");
        // The poll reports additions before default changes, hence this order; the token stops the
        // wait after 10 s by throwing.
        Assert.Equal(new[] { "added b", "Render Multimedia b" }, events.GetConsumingEnumerable(new CancellationTokenSource(10000).Token).Take(2));
        Assert.Equal(0, program.UnRegisterEndpointNotificationCallback(this));
        BridgeTests.Rewrite(file, "a|Render|Active|*|A|A\n");
        // Reverting the default would raise a change, and a second gives about five polls to show
        // that none arrives after unregistering.
        Thread.Sleep(1000);
        Assert.Empty(events);
    }
}
