// Stand-in for NAudio.CoreAudioApi and the Windows audio policy (FileOrchestrator.PolicyConfig): COM into
// Windows' audio service, a device that is not rebuilt here. The audio endpoints (id, name, Render or Capture,
// default) are read from audio-endpoints.json beside the executable; PolicyConfig.SetDefaultEndpoint makes an
// endpoint the default of its direction and writes the file back, as Windows keeps the choice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Console, Multimedia, Communications }

    public enum DeviceState { Active = 1 }

    public class MMDevice
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string FriendlyName { get; set; }

        public string DeviceFriendlyName => FriendlyName;

        [JsonProperty("flow"), JsonConverter(typeof(StringEnumConverter))]
        public DataFlow DataFlow { get; set; }

        [JsonProperty("default")]
        public bool IsDefault { get; set; }
    }

    public class MMDeviceCollection : List<MMDevice>
    {
        public MMDeviceCollection(IEnumerable<MMDevice> devices) : base(devices) { }
    }

    public class MMDeviceEnumerator
    {
        internal static readonly object FileLock = new object();

        /// <summary>
        /// Beside the executable; Mono keeps the backslashes of a path it was started by in the location.
        /// </summary>
        internal static string FilePath =>
            Path.Combine(Path.GetDirectoryName(typeof(MMDeviceEnumerator).Assembly.Location.Replace('\\', '/')), "audio-endpoints.json");

        internal static List<MMDevice> Load()
        {
            lock (FileLock)
            {
                return JsonConvert.DeserializeObject<List<MMDevice>>(File.ReadAllText(FilePath));
            }
        }

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Load().Any(device => device.DataFlow == dataFlow && device.IsDefault);

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Load().First(device => device.DataFlow == dataFlow && device.IsDefault);

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState state) =>
            new MMDeviceCollection(Load().Where(device => device.DataFlow == dataFlow));
    }
}

namespace FileOrchestrator
{
    public class PolicyConfig : IPolicyConfig
    {
        private const int ElementNotFound = unchecked((int)0x80070490);

        public int SetDefaultEndpoint(string deviceId, uint role)
        {
            lock (MMDeviceEnumerator.FileLock)
            {
                var devices = MMDeviceEnumerator.Load();
                var chosen = devices.FirstOrDefault(device => device.ID == deviceId);
                if (chosen == null)
                {
                    return ElementNotFound;
                }
                foreach (var device in devices.Where(device => device.DataFlow == chosen.DataFlow))
                {
                    device.IsDefault = device == chosen;
                }
                File.WriteAllText(MMDeviceEnumerator.FilePath, JsonConvert.SerializeObject(devices, Formatting.Indented));
                return 0;
            }
        }
    }
}
