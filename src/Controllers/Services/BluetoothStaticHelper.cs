/*
 * Wraps the Windows Bluetooth radio and device enumeration APIs behind static methods that report
 * failures as false, empty lists or debug output instead of throwing. The radio is found lazily
 * and cached in shared state that the enable, query and toggle methods all reuse. A single device
 * watcher lives under a lock; its handlers turn raw DeviceInformation into BluetoothDeviceInfo
 * objects and raise the public events. Cleanup stops the watcher and detaches the radio, so a
 * later query starts from scratch and finds the radio again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using System.Diagnostics;
using System.Text;

namespace QuadeLia.Controllers.Services
{
    /// <summary>
    /// Helper class for managing Bluetooth connectivity and device discovery
    /// Provides cleaner methods for Bluetooth operations with improved error handling
    /// </summary>
    public static class BluetoothHelper
    {
        /// <summary>
        /// Cached first Bluetooth radio; null until InitializeAsync finds one, and reset to null by
        /// Cleanup so the next call looks it up again.
        /// </summary>
        private static Radio _bluetoothRadio;
        /// <summary>
        /// The one active watcher, or null when none is running; only read or replaced while
        /// holding _watcherLock.
        /// </summary>
        private static DeviceWatcher _deviceWatcher;
        /// <summary>
        /// Serializes StartDeviceWatcher and StopDeviceWatcher; Start calls Stop while already
        /// holding it, which works because C# locks are re-entrant on the same thread.
        /// </summary>
        private static readonly object _watcherLock = new object();

        /// <summary>
        /// Initialize Bluetooth radio and get the primary Bluetooth adapter
        /// </summary>
        public static async Task<bool> InitializeAsync()
        {
            // Returns true only when a Bluetooth radio exists and is currently On; no radio or any
            // exception gives false.
            try
            {
                var radios = await Radio.GetRadiosAsync();
                _bluetoothRadio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);

                if (_bluetoothRadio != null)
                {
                    // Subscribed here so radio on/off changes reach the public
                    // BluetoothStateChanged event; Cleanup removes this handler.
                    _bluetoothRadio.StateChanged += OnBluetoothStateChanged;
                    return _bluetoothRadio.State == RadioState.On;
                }
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error initializing Bluetooth: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Check if Bluetooth is currently enabled
        /// </summary>
        public static async Task<bool> IsBluetoothEnabledAsync()
        {
            try
            {
                // Lazily initializes; the return value of InitializeAsync is ignored because the
                // state is read directly below.
                if (_bluetoothRadio == null)
                {
                    await InitializeAsync();
                }
                // If no radio was found the null-conditional yields null, which compares unequal
                // to On, so the result is false.
                return _bluetoothRadio?.State == RadioState.On;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error checking Bluetooth status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Toggle Bluetooth on/off
        /// </summary>
        public static async Task<bool> SetBluetoothStateAsync(bool enable)
        {
            try
            {
                if (_bluetoothRadio == null)
                {
                    await InitializeAsync();
                }

                if (_bluetoothRadio != null)
                {
                    // Success is judged by the access status returned by SetStateAsync; any other
                    // status, a missing radio or an exception all return false.
                    var newState = enable ? RadioState.On : RadioState.Off;
                    var result = await _bluetoothRadio.SetStateAsync(newState);
                    return result == RadioAccessStatus.Allowed;
                }
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error setting Bluetooth state: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Open Windows Bluetooth settings
        /// </summary>
        public static async Task OpenBluetoothSettingsAsync()
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error opening Bluetooth settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Open Windows Bluetooth pairing dialog
        /// </summary>
        public static async Task OpenBluetoothPairingAsync()
        {
            try
            {
                // This will open the modern settings page for adding Bluetooth devices
                await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error opening Bluetooth pairing: {ex.Message}");
            }
        }

        /// <summary>
        /// Start watching for Bluetooth device changes
        /// </summary>
        public static void StartDeviceWatcher()
        {
            // Any existing watcher is torn down first, so at most one watcher raises events at a
            // time.
            lock (_watcherLock)
            {
                if (_deviceWatcher != null)
                {
                    StopDeviceWatcher();
                }

                // These keys are what the watcher fills into DeviceInformation.Properties;
                // OnDeviceAdded reads the address and connection entries from there.
                var requestedProperties = new string[]
                {
                    "System.Devices.Aep.DeviceAddress",
                    "System.Devices.Aep.IsConnected",
                    "System.Devices.Aep.Bluetooth.Le.IsConnectable",
                    "System.ItemNameDisplay",
                    "System.Devices.Manufacturer",
                    "System.Devices.ModelName",
                    "System.Devices.InterfaceClassGuid",
                    "System.Devices.ContainerId"
                };

                var deviceSelector = "(System.Devices.InterfaceClassGuid:=\"{4D1E55B2-F86F-11CF-88CB-001111000030}\" OR System.Devices.InterfaceClassGuid:=\"{745A17A0-74D3-11D0-B6FE-00A0C90F57DA}\") " +
                                   "AND (System.Devices.Aep.ProtocolId:=\"{E0CBF06C-CD8B-4647-BB8A-263B43F0F974}\" OR System.Devices.Aep.ProtocolId:=\"{BB7BB05E-5972-42B5-94FC-76EAA7084D49}\")";

                // AssociationEndpoint kind makes the watcher report endpoint objects matching the
                // selector, rather than device interfaces.
                _deviceWatcher = DeviceInformation.CreateWatcher(
                    deviceSelector,
                    requestedProperties,
                    DeviceInformationKind.AssociationEndpoint);

                // Handlers are attached before Start so no early Added events are missed.
                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;

                _deviceWatcher.Start();
            }
        }

        /// <summary>
        /// Stop watching for device changes
        /// </summary>
        public static void StopDeviceWatcher()
        {
            lock (_watcherLock)
            {
                if (_deviceWatcher != null)
                {
                    // Stop is only valid while the watcher is Started or EnumerationCompleted; in
                    // other states it is skipped and the watcher is simply released.
                    if (_deviceWatcher.Status == DeviceWatcherStatus.Started ||
                        _deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                    {
                        _deviceWatcher.Stop();
                    }

                    // Detaching the handlers keeps a released watcher from raising events through
                    // this class.
                    _deviceWatcher.Added -= OnDeviceAdded;
                    _deviceWatcher.Removed -= OnDeviceRemoved;
                    _deviceWatcher.Updated -= OnDeviceUpdated;
                    _deviceWatcher.EnumerationCompleted -= OnEnumerationCompleted;

                    // Clearing the field lets StartDeviceWatcher create a fresh watcher next time.
                    _deviceWatcher = null;
                }
            }
        }

        /// <summary>
        /// Get list of paired Bluetooth devices
        /// </summary>
        public static async Task<List<BluetoothDeviceInfo>> GetPairedDevicesAsync()
        {
            // The list is always returned, never null; it is empty when enumeration fails before
            // any device is read.
            var pairedDevices = new List<BluetoothDeviceInfo>();
            
            try
            {
                var devices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
                
                foreach (var deviceInfo in devices)
                {
                    // Per-device try means one unreadable device is logged and skipped while the
                    // rest are still collected.
                    try
                    {
                        // FromIdAsync can return null, in which case the device is left out of the
                        // list.
                        var bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);
                        if (bluetoothDevice != null)
                        {
                            var device = new BluetoothDeviceInfo
                            {
                                Id = deviceInfo.Id,
                                Name = bluetoothDevice.Name,
                                Address = FormatBluetoothAddress(bluetoothDevice.BluetoothAddress),
                                IsConnected = bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Connected,
                                IsPaired = true,
                                DeviceClass = GetDeviceClass(bluetoothDevice.ClassOfDevice),
                                BatteryLevel = await GetBatteryLevelAsync(bluetoothDevice)
                            };
                            
                            pairedDevices.Add(device);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error getting device details: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error getting paired devices: {ex.Message}");
            }

            return pairedDevices;
        }

        /// <summary>
        /// Get battery level for a Bluetooth device (if supported)
        /// </summary>
        private static async Task<int> GetBatteryLevelAsync(BluetoothDevice device)
        {
            try
            {
                // Many devices don't expose battery level through standard Bluetooth profiles
                return -1; // Not available
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error getting battery level: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Format Bluetooth address for display
        /// </summary>
        private static string FormatBluetoothAddress(ulong address)
        {
            // The 64-bit value holds a 48-bit address in its low bits; on little-endian hardware
            // GetBytes puts the least significant byte first.
            var bytes = BitConverter.GetBytes(address);
            // Bluetooth addresses are 48-bit (6 bytes), so we need to extract only those bytes
            // Reverse the byte order and take only the last 6 bytes for proper MAC address format
            Array.Reverse(bytes);
            // After reversing, bytes 0 and 1 are the unused high zeros, so six bytes from index 2
            // give the address; e.g. 0x001A7DDA7113 becomes 00:1A:7D:DA:71:13.
            return BitConverter.ToString(bytes, 2, 6).Replace("-", ":");
        }

        /// <summary>
        /// Get device class as readable string
        /// </summary>
        private static string GetDeviceClass(BluetoothClassOfDevice classOfDevice)
        {
            // Missing class information yields "Unknown" instead of a null reference.
            if (classOfDevice == null) return "Unknown";

            // Check if this is a peripheral device by examining the major class
            if (classOfDevice.MajorClass == BluetoothMajorClass.Peripheral)
            {
                // Determine specific peripheral type based on minor class
                switch (classOfDevice.MinorClass)
                {
                    // Only these three peripheral minor classes get their own names; every other
                    // peripheral falls to "Peripheral Device".
                    case BluetoothMinorClass.PeripheralJoystick:
                        return "Joystick";
                    case BluetoothMinorClass.PeripheralGamepad:
                        return "Gamepad";
                    case BluetoothMinorClass.PeripheralRemoteControl:
                        return "Remote Control";
                    default:
                        return "Peripheral Device";
                }
            }

            // For non-peripheral devices, return the major class
            return classOfDevice.MajorClass.ToString();
        }

        /// <summary>
        /// Event handlers
        /// </summary>
        public static event EventHandler<BluetoothDeviceInfo> DeviceDiscovered;
        /// <summary>
        /// Carries only the Id string of the removed endpoint, which matches the Id set on the
        /// BluetoothDeviceInfo sent by DeviceDiscovered.
        /// </summary>
        public static event EventHandler<string> DeviceRemoved;
        /// <summary>
        /// Carries true when the radio's new state is On and false for any other state.
        /// </summary>
        public static event EventHandler<bool> BluetoothStateChanged;

        private static void OnBluetoothStateChanged(Radio sender, object args)
        {
            // The radio itself is passed as sender, so handlers can read its full state if needed.
            BluetoothStateChanged?.Invoke(sender, sender.State == RadioState.On);
        }

        private static void OnDeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            // Watcher results are never marked paired and leave DeviceClass null and BatteryLevel
            // at its -1 default.
            var device = new BluetoothDeviceInfo
            {
                Id = deviceInfo.Id,
                Name = deviceInfo.Name ?? "Unknown Device",
                IsPaired = false
            };

            // Properties are read only when present, since the watcher may not supply every
            // requested key for each endpoint.
            if (deviceInfo.Properties.ContainsKey("System.Devices.Aep.DeviceAddress"))
            {
                device.Address = deviceInfo.Properties["System.Devices.Aep.DeviceAddress"]?.ToString();
            }

            if (deviceInfo.Properties.ContainsKey("System.Devices.Aep.IsConnected"))
            {
                // A present but null value is treated as not connected.
                device.IsConnected = (bool)(deviceInfo.Properties["System.Devices.Aep.IsConnected"] ?? false);
            }

            DeviceDiscovered?.Invoke(sender, device);
        }

        private static void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            // Only the Id is forwarded; subscribers must match it against devices they stored from
            // DeviceDiscovered.
            DeviceRemoved?.Invoke(sender, deviceInfoUpdate.Id);
        }

        private static void OnDeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
        }

        private static void OnEnumerationCompleted(DeviceWatcher sender, object args)
        {
            Debug.WriteLine("Bluetooth device enumeration completed");
        }

        /// <summary>
        /// Clean up resources
        /// </summary>
        public static void Cleanup()
        {
            // Stops the watcher first, then detaches the radio handler and clears the cache so the
            // next Bluetooth call re-initializes.
            StopDeviceWatcher();
            if (_bluetoothRadio != null)
            {
                _bluetoothRadio.StateChanged -= OnBluetoothStateChanged;
                _bluetoothRadio = null;
            }
        }
    }

    /// <summary>
    /// Simple data class for Bluetooth device information
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public bool IsConnected { get; set; }
        public bool IsPaired { get; set; }
        /// <summary>
        /// Stays -1 for devices that report no battery level; display code must check for it before
        /// showing a percentage.
        /// </summary>
        public int BatteryLevel { get; set; } = -1; // -1 means not available
        public string DeviceClass { get; set; }

        public override string ToString()
        {
            // For a connected device named Pad this gives "Pad (00:1A:7D:DA:71:13) - Connected"; a
            // null Address shows as empty parentheses.
            return $"{Name} ({Address}) - {(IsConnected ? "Connected" : "Disconnected")}";
        }
    }

}
