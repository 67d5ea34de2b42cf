/*
 * Runs a line-based JSON command bridge over standard input and output for audio devices and
 * displays. Main reads one JSON object per line, switches on its opcode field and hands off to a
 * static handler. Handlers that answer write one compact JSON line to stdout. All logging and
 * errors go to stderr, so stdout carries only responses and notifications. Each handler creates
 * its own MMDeviceEnumerator, and no state is shared between requests.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NAudio.CoreAudioApi;

namespace IxraTor;
internal class MainClass
{
    private const string VERSION = "1.0.5";
    private static void Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;

        Console.Error.WriteLine("Starting Muse Window Native Audio Bridge ver. " + VERSION);
        // GC.KeepAlive at the end keeps this instance reachable until the command loop exits.
        Program prog = new Program();
        Console.Error.WriteLine("Registered NAudio notification callbacks. Entering command loop.");
        while (true)
        {
            string line = Console.ReadLine();
            // ReadLine returns null at end of input, which is the only way the loop ends.
            if (line == null)
                break;
            Console.Error.WriteLine($"Got line='{line}'.");
            dynamic req;
            try
            {
                // A line that is not valid JSON is logged and skipped, and no response is sent for
                // it.
                req = JObject.Parse(line);
            } catch (System.Exception pe)
            {
                Console.Error.WriteLine($"An error occurred while parsing line='{line}'; message='{pe.Message}'.");
                continue;
            }
            try
            {
                // An unknown or missing opcode falls to the default branch and is ignored
                // silently.
                switch ((string)(req.opcode))
                {
                    case "trigger-gl-odev-changed":
                        TriggerGlOdevChanged(); break;
                    case "set-gl-odev":
                        // Reading a property that is absent from a JObject through dynamic gives
                        // null, so a request without nativeDeviceId takes the no-op branch.
                        dynamic o = req.nativeDeviceId;
                        if (o != null)
                            SetOutputDevice((string)Convert.ToString(o));
                        else
                            Console.Error.WriteLine(String.Format("set-gl-odev got deviceId='{0}' but is null; no-op.", (object)o));
                        break;
                    case "get-device-list":
                        GetDeviceList(); break;
                    case "get-all-displays":
                        GetAllDisplaysHandler(); break;
                    default: break;
                }
            } catch (System.Exception e)
            {
                // Handler exceptions, such as an unknown device ID, are only logged, and the
                // requester gets no reply on stdout.
                Console.Error.WriteLine($"ERROR: An exception occurred while processing request for line='{line}'; message='{e.Message}'.");
            }
        }
        GC.KeepAlive(prog);
    }
    public static void GetOutputDevices()
    {
        var devEnum = new MMDeviceEnumerator();
        var playbackDevices = devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        // Writes to stderr only, so nothing reaches the stdout protocol.
        foreach (var dev in playbackDevices) Console.Error.WriteLine("id=" + dev.ID + ", name=" + dev.FriendlyName + ", " + dev.DeviceFriendlyName);
    }
    public static void SetOutputDevice(string deviceId)
    {
        var devEnum = new MMDeviceEnumerator();
        MMDeviceCollection devices = null;
        try
        {
            // Active endpoints of both directions are searched, so a capture device's ID also
            // matches here.
            devices = devEnum.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);
        }
        catch { throw new Exception("Failed to create the collection of all enabled MMDevice using MMDeviceEnumerator"); }
        MMDevice odev = null;
        // The loop does not stop at a match, so if IDs repeated, the last matching device would
        // win.
        for (int i = 0; i < devices.Count; i++)
        {
            if (devices[i].ID == deviceId)
            {
                odev = devices[i];
            }
        }
        if (odev == null)
        {
            throw new Exception("Device not found.");
        }
        else
        {
            CoreAudioApi.PolicyConfigClient client = new CoreAudioApi.PolicyConfigClient();
            Console.Error.WriteLine("Calling SetDefaultEndpoint('" + odev.ID + "'.");
            // Makes the device the default for every Role value, not just Multimedia.
            foreach (Role role in Enum.GetValues(typeof(Role)))
                client.SetDefaultEndpoint(odev.ID, role);
        }
    }
    public static void GetDeviceList()
    {
        var devEnum = new MMDeviceEnumerator();
        MMDeviceCollection devices = null;
        try
        {
            devices = devEnum.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);
        }
        catch { throw new Exception("Failed to create the collection of all enabled MMDevice using MMDeviceEnumerator"); }
        // HasDefaultAudioEndpoint is checked first so a machine with no default capture or render
        // device gets a null reference instead of a thrown error.
        MMDevice idev = devEnum.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) ? devEnum.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) : null;
        MMDevice odev = devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) ? devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : null;
        
        dynamic response = new JObject();
        dynamic list = new JArray();
        for (int i = 0; i < devices.Count; i++)
        {
            var dev = devices[i];
            dynamic el = new JObject();
            el.deviceId = dev.ID;
            el.deviceUid = dev.ID;
            el.label = dev.FriendlyName;
            // A render endpoint, for example, gets isInput false and isOutput true.
            el.isInput = dev.DataFlow == DataFlow.All || dev.DataFlow == DataFlow.Capture;
            el.isOutput = dev.DataFlow == DataFlow.All || dev.DataFlow == DataFlow.Render;
            // When idev is null, idev?.ID is null, so no device is marked as the default input.
            el.isDefaultInput = dev.ID == idev?.ID;
            el.isDefaultOutput = dev.ID == odev?.ID;
            list.Add(el);
        }
        response.opcode = "get-device-list-result";
        response.list = list;
        Console.WriteLine(((JObject)response).ToString(Formatting.None));
    }
    public static MMDevice ResolveOutputDeviceById(string deviceId)
    {
        var devEnum = new MMDeviceEnumerator();
        var playbackDevices = devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        for (int i = 0; i < playbackDevices.Count; i++)
        {
            if (playbackDevices[i].ID == deviceId)
            {
                return playbackDevices[i];
            }
        }
        return null;
    }
    public static void TriggerGlOdevChanged()
    {
        var devEnum = new MMDeviceEnumerator();
        // The default render device is read here without a HasDefaultAudioEndpoint check, so when
        // none exists the error goes to the main loop's catch and is logged.
        MMDevice dev = devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        Console.Error.WriteLine("TriggerGlOdevChanged: the default playback device is: " + dev.FriendlyName);
        SendGlOdevChanged(dev);
    }
    public static void SendGlOdevChanged(MMDevice dev)
    {
        dynamic odev = new JObject();
        odev.opcode = "gl-odev-changed";
        odev.nativeDeviceId = dev.ID;
        odev.label = dev.FriendlyName;
        // uid is filled with the friendly name rather than the endpoint ID.
        odev.uid = dev.FriendlyName;
        string odevs = ((JObject)odev).ToString(Formatting.None);
        Console.Error.WriteLine("TriggerGlOdevChanged: sending " + odevs + " to stdout.");
        Console.WriteLine(odevs);
        Console.Out.Flush(); // Needed because the C#-side might be buffering on the stdio level, which will result in a deadlock.
    }

    public static void GetAllDisplaysHandler()
    {
        dynamic response = new JObject();
        dynamic list = new JArray();
        foreach (var screen in Screen.AllScreens)
        {
            dynamic display = new JObject();
            // Bounds are in virtual-screen coordinates, so a monitor placed left of the primary
            // one gets a negative x, such as -1920 for a 1920-pixel-wide screen.
            display.x = screen.Bounds.X;
            display.y = screen.Bounds.Y;
            display.width = screen.Bounds.Width;
            display.height = screen.Bounds.Height;
            list.Add(display);
        }
        response.opcode = "get-all-displays-result";
        response.list = list;
        Console.WriteLine(((JObject)response).ToString(Formatting.None));
        Console.Out.Flush();
    }
}
