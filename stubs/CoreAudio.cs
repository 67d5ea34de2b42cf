/*
 * Stands in for Windows' audio endpoint service (behind NAudio's CoreAudioApi and the policy-config
 * interface) off Windows, with just the members that the program calls. Its state is the file
 * AUDIO_ENDPOINTS, else endpoints.txt beside this assembly; stubs/endpoints.txt shows the format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    [Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8 }
    public enum Role { Console, Multimedia, Communications }
    public struct PropertyKey { }

    public class MMDevice
    {
        internal readonly string[] Fields;
        internal MMDevice(string line) { Fields = line.Split('|').Select(f => f.Trim()).ToArray(); }
        public string ID => Fields[0];
        public DataFlow DataFlow => (DataFlow)Enum.Parse(typeof(DataFlow), Fields[1]);
        internal DeviceState State => (DeviceState)Enum.Parse(typeof(DeviceState), Fields[2]);
        internal bool IsDefault => Fields[3] == "*" && State == DeviceState.Active;
        public string FriendlyName => Fields[4];
        public string DeviceFriendlyName => Fields[5];

        static string FilePath => Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS")
            ?? Path.Combine(Path.GetDirectoryName(typeof(MMDevice).Assembly.Location), "endpoints.txt");
        static MMDevice Parse(string line) => line.Trim() == "" || line.Trim().StartsWith("#") ? null : new MMDevice(line);
        internal static List<MMDevice> ReadAll() => File.ReadAllLines(FilePath).Select(Parse).Where(d => d != null).ToList();
        // Moves the '*' of the endpoint's flow to it and writes the file back whole.
        internal static void SetDefault(string id)
        {
            var lines = File.ReadAllLines(FilePath);
            var flow = lines.Select(Parse).First(d => d?.ID == id).DataFlow;
            lines = lines.Select(line =>
            {
                var d = Parse(line);
                if (d == null || d.DataFlow != flow) return line;
                d.Fields[3] = d.ID == id ? "*" : "";
                return string.Join("|", d.Fields);
            }).ToArray();
            File.WriteAllLines(FilePath + ".new", lines);
            File.Replace(FilePath + ".new", FilePath, null);
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        readonly List<MMDevice> devices;
        internal MMDeviceCollection(List<MMDevice> devices) { this.devices = devices; }
        public int Count => devices.Count;
        public MMDevice this[int index] => devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => devices.GetEnumerator();
    }

    public class MMDeviceEnumerator
    {
        // As with the real service, clients of every enumerator in the process share one watcher.
        static readonly List<IMMNotificationClient> Clients = new List<IMMNotificationClient>();
        static Timer timer;
        static List<MMDevice> last;

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            new MMDeviceCollection(MMDevice.ReadAll().Where(d =>
                (dataFlow == DataFlow.All || d.DataFlow == dataFlow) && (d.State & stateMask) != 0).ToList());

        /// <summary>
        /// Role is ignored and a missing default throws InvalidOperationException, whereas NAudio
        /// passes the role to Windows and a missing default surfaces as a COMException.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            MMDevice.ReadAll().First(d => d.DataFlow == dataFlow && d.IsDefault);

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            MMDevice.ReadAll().Any(d => d.DataFlow == dataFlow && d.IsDefault);

        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Clients)
            {
                Clients.Add(client);
                if (timer == null)
                {
                    last = MMDevice.ReadAll();
                    timer = new Timer(_ => Poll(), null, 200, 200);
                }
            }
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Clients) Clients.Remove(client);
            return 0;
        }

        static void Poll()
        {
            lock (Clients)
            {
                try
                {
                    var now = MMDevice.ReadAll();
                    var before = last;
                    last = now;
                    var was = before.ToDictionary(d => d.ID);
                    Action<Action<IMMNotificationClient>> tell = call => Clients.ToList().ForEach(call);
                    foreach (var d in now)
                    {
                        was.TryGetValue(d.ID, out var old);
                        if (old == null)
                            tell(c => c.OnDeviceAdded(d.ID));
                        if (old != null && old.State != d.State)
                            tell(c => c.OnDeviceStateChanged(d.ID, d.State));
                        if (old != null && old.FriendlyName != d.FriendlyName)
                            tell(c => c.OnPropertyValueChanged(d.ID, new PropertyKey()));
                    }
                    foreach (var id in was.Keys.Except(now.Select(d => d.ID)))
                        tell(c => c.OnDeviceRemoved(id));
                    foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                    {
                        string from = before.FirstOrDefault(d => d.DataFlow == flow && d.IsDefault)?.ID;
                        string to = now.FirstOrDefault(d => d.DataFlow == flow && d.IsDefault)?.ID;
                        // Only the Multimedia role is reported, whereas Windows calls
                        // OnDefaultDeviceChanged once for each role.
                        if (from != to)
                            tell(c => c.OnDefaultDeviceChanged(flow, Role.Multimedia, to));
                    }
                }
                catch (Exception e)
                {
                    // A file caught in the middle of an edit is read again on the next tick.
                    Console.Error.WriteLine("Endpoint stand-in: " + e.Message);
                }
            }
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}

namespace CoreAudioApi
{
    public class PolicyConfigClient
    {
        /// <summary>
        /// The role is ignored here and the single default of the endpoint's flow moves, unlike the
        /// real interface, which sets the default for the given role only.
        /// </summary>
        public void SetDefaultEndpoint(string deviceId, NAudio.CoreAudioApi.Role role) => NAudio.CoreAudioApi.MMDevice.SetDefault(deviceId);
    }
}
