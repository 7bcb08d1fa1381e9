/*
 * Reads the active Windows audio endpoints through NAudio's MMDeviceEnumerator, either as a list
 * of AudioDevice entries or as console output, and changes the default endpoint through the
 * IPolicyConfig COM interface. Each method creates its own enumerator and the class keeps no
 * fields, so no state is shared and the methods can be called in any order.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SharedClasses;

namespace FileOrchestrator {

    [PartCreationPolicy(CreationPolicy.NonShared)]
    internal static class AudioSwitch {

        /// <summary>
        /// Lists active outputs and then inputs; active marks the default multimedia endpoint of
        /// each direction.
        /// </summary>
        public static AudioDeviceInfo getInfo() {
            // A new enumerator per call means each result reflects the endpoints as they are at
            // that moment.
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            var currentDevices = new List<AudioDevice>();

            //outputs
            var defaultOutput = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Only devices in the Active state are listed, so disabled or unplugged endpoints
            // never appear in the result.
            MMDeviceCollection outputs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            // Endpoints are matched by ID because the default endpoint and the enumerated devices
            // are separate objects.
            currentDevices.AddRange(outputs.Select(device => new AudioDevice { active = (defaultOutput.ID == device.ID), id = device.ID, name = device.FriendlyName, deviceType = "output"}).ToArray());

            //inputs
            var defaultInput = enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) : null;
            // The capture default is checked first with HasDefaultAudioEndpoint, so a machine with
            // no default input gives a null defaultInput.
            MMDeviceCollection inputs = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            // With a null defaultInput, defaultInput?.ID is null and never equals a device ID, so
            // every input gets active = false.
            currentDevices.AddRange(inputs.Select(device => new AudioDevice { active = defaultInput?.ID == device.ID, id = device.ID, name = device.FriendlyName, deviceType = "input" }).ToArray());

            // Outputs come before inputs in the list, and callers tell them apart by deviceType
            // rather than by position.
            return new AudioDeviceInfo { currentDevices = currentDevices };
        }

        /// <summary>
        /// Writes to the console only and returns nothing.
        /// </summary>
        public static void GetOutputDevicesList() {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            var defaultOutput = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            //For viewer and indication:
            MMDeviceCollection outputs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            Console.WriteLine($"Output devices: {outputs.ToList().Count()}");
            outputs.ToList().ForEach(device => {
                var isCurrent = defaultOutput.ID == device.ID;
                Console.WriteLine($"Device: {device.DeviceFriendlyName} {device.ID} {device.FriendlyName}  Current:{isCurrent}");
            });
        }

        public static void GetInputDevicesList() {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            // Same null guard as in getInfo, so listing works when no input device is the default.
            var defaultInput = enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia) : null;
            MMDeviceCollection inputs = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            Console.WriteLine($"Input devices: {inputs.ToList().Count()}");
            inputs.ToList().ForEach(device => {
                // Current prints False for every input when there is no default capture endpoint.
                var isCurrent = defaultInput?.ID == device.ID;
                Console.WriteLine($"Device: {device.DeviceFriendlyName} {device.ID} {device.FriendlyName}  Current:{isCurrent}");
            });
        }

        /// <summary>
        /// An empty or whitespace ID does nothing. A failing HRESULT is thrown as an exception, and
        /// a missing interface throws NotImplementedException.
        /// </summary>
        public static void SetDefaultEndpoint(string endpointID, ERole role) {
            if (string.IsNullOrWhiteSpace(endpointID)) {
                return;
            }
            // The "as" cast gives null when the COM object does not expose IPolicyConfig, which
            // leads to the NotImplementedException below.
            IPolicyConfig config = new PolicyConfig() as IPolicyConfig;
            if (config != null) {
                // ThrowExceptionForHR throws only for failure HRESULTs; a success code returns
                // normally and the method ends.
                Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(endpointID, (uint)role));
                return;
            }
            throw new NotImplementedException("Corresponded interface not found while trying to call IPolicyConfig::SetDefaultEndpoint");
        }
    }
}
