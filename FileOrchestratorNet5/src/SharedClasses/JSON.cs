/*
 * Data types exchanged as JSON through Newtonsoft.Json. They cover instructions for checking a
 * device's paths and for watching a folder, notifications about a processed file with its per-step
 * result flags, and lists of audio devices. Attributes fix some JSON names and the enum format;
 * the other members use their names as written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace SharedClasses
{
    public class CheckInstrumentInstructions
    {
        /// <summary>
        /// Newtonsoft can build this type through this constructor, matching parameters to JSON
        /// properties by name; the two validity flags are then filled through their setters.
        /// </summary>
        public CheckInstrumentInstructions(ValdevanDeviceTypes deviceType, string exePath, string dataPath) 
        {
            this.deviceType = deviceType;
            this.exePath = exePath;
            this.dataPath = dataPath;
        }


        /// <summary>
        /// Written as the enum member's name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ValdevanDeviceTypes deviceType { get; set; }
        public string exePath { get; set; }
        public bool exePathValid { get; set; }

        [JsonProperty("dataPath")]
        public string dataPath { get; set; }
        public bool dataPathValid { get; set; }

        /// <summary>
        /// True only when both paths were marked valid; it has no setter, so it is serialized but
        /// never read back.
        /// </summary>
        public bool pathsValid {
            get {
                return dataPathValid && exePathValid;
            }
        }

        public override string ToString()
        {
            return $"Device: {deviceType} \r\n" +
                   $"Exe: {exePathValid} {exePath} \r\n" +
                   $"Data: {dataPathValid} {dataPath} \r\n"
                   ;
        }
    }

    public class WatchInstructions
    {
        /// <summary>
        /// filter defaults to "*.*", a pattern that matches every file name.
        /// </summary>
        public WatchInstructions(string instrument, string path, string filter = "*.*") 
        {
            this.instrument = instrument;
            this.path = path;
            this.filter = filter;
        }
        [JsonProperty("instrument")]
        public string instrument { get; set; }
        [JsonProperty("path")]
        public string path { get; set; }
        [JsonProperty("filter")]
        public string filter { get; set; }
    }

    public class WatchNotification
    {
        public WatchNotification(string instrument, FileRecord record) 
        {
            this.instrument = instrument;
            this.record = record;
        }
        [JsonProperty("instrument")]
        public string instrument { get; set; }
        [JsonProperty("record")]
        public FileRecord record { get; set; }
    }

    /// <summary>
    /// Mixes properties and public fields; Newtonsoft serializes both, so every member appears in
    /// the JSON.
    /// </summary>
    public class FileRecord
    {
        public FileRecord() { }
        public string sourcePath {get;set;}
        public bool needCopyFromSource {get;set;}
        public bool copySuccess {get;set;}
        public bool deleteAfterCopySuccess {get;set;}
        public bool thumbnailSuccess;
        public bool pdfSuccess;

        public string prePdfPath {get;set;}
        public bool cryptSuccess;
        public string thumbnail;
        public string filePath {get; set;}
        public string cryptedFilePath {get; set;}
        public bool success {get; set;}
    }

    public class AudioDeviceInfo
    {
        public AudioDeviceInfo()
        {
        }

        public List<AudioDevice> currentDevices { get; set; }
    }

    public class AudioDevice
    {
        [JsonProperty("id")]
        public string id { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        /// <summary>
        /// Named deviceType in code but "type" in JSON.
        /// </summary>
        [JsonProperty("type")]
        public string deviceType { get; set; }
        [JsonProperty("active")]
        public bool active { get; set; }
    }
}
