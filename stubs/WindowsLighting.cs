/*
 * STAND-IN, not the real API: the part of Windows' lighting API (Windows.Devices.Lights,
 * Windows.Devices.Enumeration) that LampArrayController calls, so that the controller builds and
 * is tested off Windows, where that API does not load. A lamp array keeps each lamp's colour, and
 * DeviceWatcher.PlugIn / Unplug stand for a device being connected or removed. The app itself
 * builds against the real API.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;
using Windows.Foundation;
using Windows.UI;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
    }
}

namespace Windows.Devices.Lights
{
    public sealed class LampArray
    {
        public LampArray(string deviceId, int lampCount, bool isAvailable)
        {
            DeviceId = deviceId;
            Lamps = new Color[lampCount];
            IsAvailable = isAvailable;
        }

        public string DeviceId { get; }
        public bool IsAvailable { get; }
        /// <summary>
        /// Each lamp's colour as last set.
        /// </summary>
        public Color[] Lamps { get; }
        public int LampCount => Lamps.Length;

#pragma warning disable CS0067 // availability never changes here
        public event TypedEventHandler<LampArray, object>? AvailabilityChanged;
#pragma warning restore CS0067

        public static string GetDeviceSelector() => nameof(LampArray);

        public static Task<LampArray?> FromIdAsync(string deviceId) =>
            Task.FromResult(DeviceWatcher.Plugged.TryGetValue(deviceId, out var device) ? device.Lamps : null);

        public void SetColor(Color color) => Array.Fill(Lamps, color);

        public void SetColorsForIndices(Color[] colors, int[] indices)
        {
            for (int i = 0; i < indices.Length; i++) Lamps[indices[i]] = colors[i];
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter) => new();
    }

    public sealed class DeviceInformationUpdate
    {
        public DeviceInformationUpdate(string id) => Id = id;

        public string Id { get; }
    }

    /// <summary>
    /// The devices plugged in are one set for the whole process, as on a machine; every started
    /// watcher hears of them, those already there on Start. Not thread-safe: tests plug from one
    /// thread.
    /// </summary>
    public sealed class DeviceWatcher
    {
        internal static readonly Dictionary<string, (DeviceInformation Info, LampArray Lamps)> Plugged = new();
        private static readonly List<DeviceWatcher> Started = new();

        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
#pragma warning disable CS0067 // no device changes while plugged in here
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
#pragma warning restore CS0067

        public void Start()
        {
            Started.Add(this);
            foreach (var device in Plugged.Values) Added?.Invoke(this, device.Info);
        }

        public void Stop() => Started.Remove(this);

        public static void PlugIn(string name, LampArray lamps)
        {
            var info = new DeviceInformation(lamps.DeviceId, name);
            Plugged[lamps.DeviceId] = (info, lamps);
            foreach (var watcher in Started) watcher.Added?.Invoke(watcher, info);
        }

        public static void Unplug(string deviceId)
        {
            Plugged.Remove(deviceId);
            foreach (var watcher in Started) watcher.Removed?.Invoke(watcher, new DeviceInformationUpdate(deviceId));
        }
    }
}
