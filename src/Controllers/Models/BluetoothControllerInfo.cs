using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuadeLia.Controllers.Models;

/// <summary>
/// Information about Bluetooth controller connection and status
/// </summary>
public class BluetoothControllerInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Connection type (USB, Bluetooth, Wireless)
    /// </summary>
    private ConnectionType _connectionType = ConnectionType.Unknown;
    /// <summary>
    /// Display and Bluetooth flags derive from this, so their change notifications are raised with
    /// it.
    /// </summary>
    public ConnectionType ConnectionType
    {
        get => _connectionType;
        set
        {
            if (_connectionType != value)
            {
                _connectionType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsBluetoothConnection));
                OnPropertyChanged(nameof(ConnectionTypeDisplay));
            }
        }
    }

    /// <summary>
    /// Battery level percentage (0-100, -1 if not available)
    /// </summary>
    private int _batteryLevel = -1;
    public int BatteryLevel
    {
        get => _batteryLevel;
        set
        {
            if (_batteryLevel != value)
            {
                // Clamped to -1..100 after the equality check, so setting 150 stores 100 and
                // setting -5 stores -1, the unknown marker.
                _batteryLevel = Math.Max(-1, Math.Min(100, value));
                OnPropertyChanged();
                OnPropertyChanged(nameof(BatteryLevelDisplay));
                // Low and critical both depend on the level, so bindings to them refresh together
                // with it.
                OnPropertyChanged(nameof(IsBatteryLow));
                OnPropertyChanged(nameof(IsBatteryCritical));
            }
        }
    }

    /// <summary>
    /// Signal strength indicator
    /// </summary>
    private SignalStrength _signalStrength = SignalStrength.Excellent;
    public SignalStrength SignalStrength
    {
        get => _signalStrength;
        set
        {
            if (_signalStrength != value)
            {
                _signalStrength = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SignalStrengthDisplay));
                OnPropertyChanged(nameof(IsSignalWeak));
            }
        }
    }

    /// <summary>
    /// Last time the controller was connected
    /// </summary>
    private DateTime _lastConnected = DateTime.MinValue;
    public DateTime LastConnected
    {
        get => _lastConnected;
        set
        {
            if (_lastConnected != value)
            {
                _lastConnected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Last time the controller was disconnected
    /// </summary>
    private DateTime _lastDisconnected = DateTime.MinValue;
    public DateTime LastDisconnected
    {
        get => _lastDisconnected;
        set
        {
            if (_lastDisconnected != value)
            {
                _lastDisconnected = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Number of connection dropouts since last pairing
    /// </summary>
    private int _connectionDropouts = 0;
    public int ConnectionDropouts
    {
        get => _connectionDropouts;
        set
        {
            if (_connectionDropouts != value)
            {
                _connectionDropouts = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasConnectionIssues));
            }
        }
    }

    /// <summary>
    /// Average latency in milliseconds
    /// </summary>
    private double _averageLatency = 0.0;
    public double AverageLatency
    {
        get => _averageLatency;
        set
        {
            if (_averageLatency != value)
            {
                _averageLatency = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasHighLatency));
            }
        }
    }

    /// <summary>
    /// Whether the controller is in low-latency mode
    /// </summary>
    private bool _isLowLatencyMode = false;
    public bool IsLowLatencyMode
    {
        get => _isLowLatencyMode;
        set
        {
            if (_isLowLatencyMode != value)
            {
                _isLowLatencyMode = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The Bluetooth address of the controller
    /// </summary>
    private string _bluetoothAddress = string.Empty;
    public string BluetoothAddress
    {
        get => _bluetoothAddress;
        set
        {
            if (_bluetoothAddress != value)
            {
                // Null is stored as an empty string, keeping the property non-null for bindings.
                _bluetoothAddress = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Bluetooth version as major * 10 + minor (0 if unknown)
    /// </summary>
    private int _bluetoothVersion = 0;
    public int BluetoothVersion
    {
        get => _bluetoothVersion;
        set
        {
            if (_bluetoothVersion != value)
            {
                _bluetoothVersion = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BluetoothVersionDisplay));
            }
        }
    }

    /// <summary>
    /// Whether the controller supports fast Bluetooth reconnection
    /// </summary>
    private bool _supportsFastReconnect = false;
    public bool SupportsFastReconnect
    {
        get => _supportsFastReconnect;
        set
        {
            if (_supportsFastReconnect != value)
            {
                _supportsFastReconnect = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The connection state of the controller
    /// </summary>
    private ConnectionState _connectionState = ConnectionState.Disconnected;
    public ConnectionState ConnectionState
    {
        get => _connectionState;
        set
        {
            if (_connectionState != value)
            {
                _connectionState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ConnectionStateDisplay));
            }
        }
    }

    /// <summary>
    /// Returns true if controller is connected via Bluetooth
    /// </summary>
    public bool IsBluetoothConnection => ConnectionType == ConnectionType.Bluetooth;

    /// <summary>
    /// Human-readable connection type
    /// </summary>
    public string ConnectionTypeDisplay => ConnectionType switch
    {
        ConnectionType.USB => "USB",
        ConnectionType.Bluetooth => "Bluetooth",
        ConnectionType.Wireless => "Wireless (2.4GHz)",
        _ => "Unknown"
    };

    /// <summary>
    /// Human-readable battery level
    /// </summary>
    public string BatteryLevelDisplay
    {
        get
        {
            // Negative means unknown; checks run from lowest band up, so 8 shows "8% (Critical)"
            // and 15 shows "15% (Low)".
            if (BatteryLevel < 0) return "Unknown";
            if (BatteryLevel <= 10) return $"{BatteryLevel}% (Critical)";
            if (BatteryLevel <= 20) return $"{BatteryLevel}% (Low)";
            return $"{BatteryLevel}%";
        }
    }

    /// <summary>
    /// Returns true if battery is low (20% or less)
    /// </summary>
    public bool IsBatteryLow => BatteryLevel >= 0 && BatteryLevel <= 20;

    /// <summary>
    /// Returns true if battery is critical (10% or less)
    /// </summary>
    public bool IsBatteryCritical => BatteryLevel >= 0 && BatteryLevel <= 10;

    /// <summary>
    /// Human-readable signal strength
    /// </summary>
    public string SignalStrengthDisplay => SignalStrength switch
    {
        SignalStrength.Excellent => "Excellent",
        SignalStrength.Good => "Good",
        SignalStrength.Fair => "Fair",
        SignalStrength.Poor => "Poor",
        _ => "Unknown"
    };

    /// <summary>
    /// Returns true if signal strength is weak
    /// </summary>
    public bool IsSignalWeak => SignalStrength == SignalStrength.Poor || SignalStrength == SignalStrength.Fair;

    /// <summary>
    /// Returns true if there have been connection issues
    /// </summary>
    public bool HasConnectionIssues => ConnectionDropouts > 2;

    /// <summary>
    /// Returns true if latency is noticeably high
    /// </summary>
    public bool HasHighLatency => AverageLatency > 20.0;

    /// <summary>
    /// Gets a human-readable Bluetooth version string
    /// </summary>
    public string BluetoothVersionDisplay
    {
        get
        {
            // Encoded as major * 10 + minor, so 52 displays "5.2" and 42 displays "4.2".
            if (BluetoothVersion == 0) return "Unknown";
            int major = BluetoothVersion / 10;
            int minor = BluetoothVersion % 10;
            return $"{major}.{minor}";
        }
    }

    /// <summary>
    /// Gets a human-readable connection state string
    /// </summary>
    public string ConnectionStateDisplay => ConnectionState switch
    {
        ConnectionState.Connected => "Connected",
        ConnectionState.Connecting => "Connecting...",
        ConnectionState.Disconnecting => "Disconnecting...",
        ConnectionState.Disconnected => "Disconnected",
        ConnectionState.Reconnecting => "Reconnecting...",
        ConnectionState.Pairing => "Pairing...",
        _ => "Unknown"
    };

    /// <summary>
    /// Resets statistics for a fresh connection
    /// </summary>
    public void ResetStatistics()
    {
        ConnectionDropouts = 0;
        AverageLatency = 0.0;
        LastConnected = DateTime.Now;
    }

    /// <summary>
    /// Updates signal strength based on Bluetooth RSSI value
    /// </summary>
    /// <param name="rssi">Received Signal Strength Indicator in dBm</param>
    public void UpdateSignalStrengthFromRSSI(int rssi)
    {
        // Convert RSSI to signal strength levels
        if (rssi > -50)
        {
            SignalStrength = SignalStrength.Excellent;
        }
        else if (rssi > -60)
        {
            SignalStrength = SignalStrength.Good;
        }
        else if (rssi > -70)
        {
            SignalStrength = SignalStrength.Fair;
        }
        else
        {
            SignalStrength = SignalStrength.Poor;
        }
    }

    /// <summary>
    /// Event raised when a property changes
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Called when a property changes
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
