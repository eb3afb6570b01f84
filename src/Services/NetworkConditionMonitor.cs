/*
 * Tracks whether the machine has internet access, what kind of interface carries it, whether that
 * link is metered and a rough quality grade, and exposes all of these as bindable properties. A
 * single lazily created instance subscribes to system availability and address change events in
 * its constructor. Every event triggers RefreshNetworkStatus, which first asks the Windows
 * connection profile about internet access and only then scans the active interfaces for type and
 * speed. Stored properties raise PropertyChanged through SetProperty only when their value
 * changes. The two computed properties, which also read the WiFi-only setting, are announced
 * explicitly after each successful refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace QuadeLia.Services;

/// <summary>
/// Monitors network condition including WiFi/Mobile detection and connection quality.
/// Provides events for network state changes and properties for download readiness.
/// </summary>
public sealed class NetworkConditionMonitor : INotifyPropertyChanged
{
    /// <summary>
    /// Used for double-checked locking. The unlocked null test skips the lock once the instance
    /// exists, and the ??= inside the lock keeps two racing first callers from each constructing an
    /// instance and subscribing twice.
    /// </summary>
    private static readonly object InstanceLock = new();
    private static NetworkConditionMonitor? _instance;

    private bool _isNetworkAvailable;
    private NetworkConnectionType _connectionType;
    private NetworkQuality _networkQuality;
    private bool _isMeteredConnection;

    /// <summary>
    /// Gets the singleton instance of the network monitor.
    /// </summary>
    public static NetworkConditionMonitor Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (InstanceLock)
                {
                    _instance ??= new NetworkConditionMonitor();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Handlers are attached before the first refresh and are never detached in this class, so the
    /// instance keeps receiving system network events.
    /// </summary>
    private NetworkConditionMonitor()
    {
        // Initialize with current state
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        RefreshNetworkStatus();
    }

    #region Properties

    /// <summary>
    /// Gets whether network connectivity is available (binary up/down status).
    /// </summary>
    public bool IsNetworkAvailable
    {
        get => _isNetworkAvailable;
        private set => SetProperty(ref _isNetworkAvailable, value);
    }

    /// <summary>
    /// Gets the type of network connection (WiFi, Mobile, Ethernet, None).
    /// </summary>
    public NetworkConnectionType ConnectionType
    {
        get => _connectionType;
        private set => SetProperty(ref _connectionType, value);
    }

    /// <summary>
    /// Gets the estimated network quality level (Excellent, Good, Fair, Poor, None).
    /// </summary>
    public NetworkQuality NetworkQuality
    {
        get => _networkQuality;
        private set => SetProperty(ref _networkQuality, value);
    }

    /// <summary>
    /// Gets whether the connection is metered (cellular data, etc.).
    /// </summary>
    public bool IsMeteredConnection
    {
        get => _isMeteredConnection;
        private set => SetProperty(ref _isMeteredConnection, value);
    }

    /// <summary>
    /// Gets whether conditions are suitable for downloading based on quality and user preferences.
    /// </summary>
    public bool IsSuitableForDownload
    {
        // Checks run in order: no internet, then the WiFi-only preference on a Mobile link, then
        // quality. Only Poor and None block a download, so Unknown quality, as from an Other
        // interface or a failed type detection, still counts as suitable.
        get
        {
            if (!IsNetworkAvailable)
                return false;

            // Check WiFi-only preference
            if (CloudSyncSettings.PreferWiFiOnly && ConnectionType == NetworkConnectionType.Mobile)
                return false;

            // Check network quality
            return NetworkQuality != NetworkQuality.Poor && NetworkQuality != NetworkQuality.None;
        }
    }

    /// <summary>
    /// Gets a user-friendly message describing current network status.
    /// </summary>
    public string NetworkStatusMessage
    {
        // Uses the same order of checks as IsSuitableForDownload, so the message agrees with it.
        // Unknown and None quality fall through to the plain connected text.
        get
        {
            if (!IsNetworkAvailable)
                return "No network connection";

            if (CloudSyncSettings.PreferWiFiOnly && ConnectionType == NetworkConnectionType.Mobile)
                return "WiFi connection required for downloads";

            return NetworkQuality switch
            {
                NetworkQuality.Excellent => $"Connected via {ConnectionType} (Excellent)",
                NetworkQuality.Good => $"Connected via {ConnectionType} (Good)",
                NetworkQuality.Fair => $"Connected via {ConnectionType} (Fair)",
                NetworkQuality.Poor => $"Connected via {ConnectionType} (Poor - may affect downloads)",
                _ => $"Connected via {ConnectionType}"
            };
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Refreshes the current network status by querying the system.
    /// </summary>
    public void RefreshNetworkStatus()
    {
        try
        {
            // Availability is decided first; type, quality and metering are probed only when
            // internet access is confirmed.
            IsNetworkAvailable = DetectInternetAvailability();

            if (!IsNetworkAvailable)
            {
                ConnectionType = NetworkConnectionType.None;
                NetworkQuality = NetworkQuality.None;
                IsMeteredConnection = false;
                // These computed properties have no setter, so SetProperty never announces them;
                // they are raised here once the stored values have settled.
                OnPropertyChanged(nameof(IsSuitableForDownload));
                OnPropertyChanged(nameof(NetworkStatusMessage));
                return;
            }

            // Detect connection type and quality
            DetectConnectionTypeAndQuality();
            OnPropertyChanged(nameof(IsSuitableForDownload));
            OnPropertyChanged(nameof(NetworkStatusMessage));
        }
        catch (Exception)
        {
            IsNetworkAvailable = false;
            ConnectionType = NetworkConnectionType.Unknown;
            NetworkQuality = NetworkQuality.Unknown;
        }
    }

    #endregion

    #region Private Methods

    private bool DetectInternetAvailability()
    {
        // If the Windows API throws, this falls back to the .NET check, which only reports whether
        // any network interface is up and is coarser than the internet-access test.
        try
        {
            // Uses the Windows connection profile that carries internet traffic; no profile means
            // no internet.
            var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (profile is null)
                return false;

            // Only full internet access counts (not just a local interface).
            return profile.GetNetworkConnectivityLevel() ==
                   Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // Fallback to basic interface check
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
    }

    private void DetectConnectionTypeAndQuality()
    {
        try
        {
            var type = NetworkConnectionType.Unknown;
            // Holds link speed in bits per second as each interface reports it. Starting at zero
            // means an interface reporting 0 or less is never picked, and the type then stays
            // Unknown.
            long bestSpeed = 0;
            bool isMetered = false;

            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    var interfaceType = DetermineInterfaceType(networkInterface);
                    var interfaceSpeed = networkInterface.Speed;

                    // The fastest interface decides the type, and the first one seen wins a tie.
                    // Example: Ethernet at 1,000,000,000 and WiFi at 300,000,000 give Ethernet
                    // with Excellent quality.
                    if (interfaceSpeed > bestSpeed)
                    {
                        bestSpeed = interfaceSpeed;
                        type = interfaceType;
                    }

                    // Metered reflects any active mobile interface, even one that is not the
                    // fastest, so WiFi plus an up cellular adapter still reports metered.
                    if (interfaceType == NetworkConnectionType.Mobile)
                    {
                        isMetered = true;
                    }
                }
            }

            ConnectionType = type;
            IsMeteredConnection = isMetered;
            NetworkQuality = EstimateNetworkQuality(type, bestSpeed);
        }
        catch (Exception)
        {
            ConnectionType = NetworkConnectionType.Unknown;
            NetworkQuality = NetworkQuality.Unknown;
            IsMeteredConnection = false;
        }
    }

    /// <summary>
    /// Classification order matters. Ethernet interface types are tested first, then WiFi by type
    /// or by lower-cased name and description substrings, then cellular, so an adapter typed as
    /// Ethernet counts as Ethernet whatever its name says. Anything unmatched is Other, which
    /// EstimateNetworkQuality grades Unknown.
    /// </summary>
    private NetworkConnectionType DetermineInterfaceType(System.Net.NetworkInformation.NetworkInterface ni)
    {
        var interfaceType = ni.NetworkInterfaceType;
        var name = ni.Name.ToLowerInvariant();
        var description = ni.Description.ToLowerInvariant();

        // Ethernet detection
        if (interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
            interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit ||
            interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT ||
            interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx ||
            interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet)
        {
            return NetworkConnectionType.Ethernet;
        }

        // WiFi detection
        if (interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
            name.Contains("wi-fi") || name.Contains("wifi") || name.Contains("wireless") ||
            description.Contains("wi-fi") || description.Contains("wireless") || description.Contains("802.11"))
        {
            return NetworkConnectionType.WiFi;
        }

        // Mobile/Cellular detection
        if (interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp ||
            interfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp2 ||
            name.Contains("cellular") || name.Contains("mobile") || name.Contains("lte") ||
            name.Contains("4g") || name.Contains("5g") ||
            description.Contains("cellular") || description.Contains("mobile"))
        {
            return NetworkConnectionType.Mobile;
        }

        return NetworkConnectionType.Other;
    }

    private NetworkQuality EstimateNetworkQuality(NetworkConnectionType type, long speed)
    {
        // Thresholds are 100, 25 and 5 megabits per second. Ethernet never drops below Fair, and
        // Mobile never reaches Excellent. Example: WiFi at 54,000,000 is Good, and Mobile at
        // 3,000,000 is Poor. Other and Unknown types map to Unknown quality.
        return type switch
        {
            NetworkConnectionType.Ethernet when speed >= 100_000_000 => NetworkQuality.Excellent,
            NetworkConnectionType.Ethernet when speed >= 25_000_000 => NetworkQuality.Good,
            NetworkConnectionType.Ethernet => NetworkQuality.Fair,

            NetworkConnectionType.WiFi when speed >= 100_000_000 => NetworkQuality.Excellent,
            NetworkConnectionType.WiFi when speed >= 25_000_000 => NetworkQuality.Good,
            NetworkConnectionType.WiFi when speed >= 5_000_000 => NetworkQuality.Fair,
            NetworkConnectionType.WiFi => NetworkQuality.Poor,

            NetworkConnectionType.Mobile when speed >= 25_000_000 => NetworkQuality.Good,
            NetworkConnectionType.Mobile when speed >= 5_000_000 => NetworkQuality.Fair,
            NetworkConnectionType.Mobile => NetworkQuality.Poor,

            NetworkConnectionType.None => NetworkQuality.None,
            _ => NetworkQuality.Unknown
        };
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Both handlers re-run the full refresh rather than using the event's own data.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        RefreshNetworkStatus();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        RefreshNetworkStatus();
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with object.Equals and writes and notifies only on a change. CallerMemberName
    /// supplies the calling property's name, so each setter announces itself.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Used for the computed properties, which have no backing field and so are never announced by
    /// SetProperty.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}

/// <summary>
/// The kind of the fastest active network interface.
/// </summary>
public enum NetworkConnectionType
{
    /// <summary>
    /// As the first member this is the default value, so the backing fields read Unknown until a
    /// refresh assigns them. Detection also sets it when it fails or finds no interface with a
    /// positive speed.
    /// </summary>
    Unknown,
    None,
    Ethernet,
    WiFi,
    Mobile,
    Other
}

/// <summary>
/// Connection quality estimated from the interface type and its link speed.
/// </summary>
public enum NetworkQuality
{
    /// <summary>
    /// Also the default value; it is assigned when detection fails or when the type is Other or
    /// Unknown.
    /// </summary>
    Unknown,
    None,
    Poor,
    Fair,
    Good,
    Excellent
}
