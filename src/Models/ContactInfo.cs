/*
 * Holds the client's contact, phone, availability and study answers as observable objects a UI can
 * bind to. Each class raises PropertyChanged through its own SetProperty helper, and only when a
 * property is replaced with an unequal value. ContactInfo picks its starting time zone from the
 * machine's local zone, serves TimeZone and SelectedTimeZone from one shared field, and clears the
 * email error on each edit. ConsultationBookingData.FromModels reads these objects and flattens
 * them into plain fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using TimeZoneInfo = System.TimeZoneInfo;

namespace QuadeLia.Models;

/// <summary>
/// Contact information for the client
/// </summary>
public class ContactInfo : INotifyPropertyChanged
{
    private string _name = "";
    private PhoneNumber _phone = new();
    private string _email = "";
    /// <summary>
    /// Starts from the entry whose Identifier matches the machine's local zone id. If no entry
    /// matches, it falls back to the first entry in TimeZoneDatabase, Eastern Standard Time, so the
    /// field is non-null at construction.
    /// </summary>
    private TimeZoneOption? _selectedTimeZone = TimeZoneDatabase.AllTimeZones.FirstOrDefault(tz => tz.Identifier == TimeZoneInfo.Local.Id) ?? TimeZoneDatabase.AllTimeZones.First();
    private Availability _availability = new();
    private bool _showEmailError = false;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public PhoneNumber Phone
    {
        get => _phone;
        set => SetProperty(ref _phone, value);
    }

    public string Email
    {
        get => _email;
        set 
        { 
            SetProperty(ref _email, value);
            // Runs on every assignment, even one SetProperty ignores as unchanged, so any edit
            // hides a shown validation error until something sets ShowEmailError again.
            ShowEmailError = false; // Clear error when user types
        }
    }

    public TimeZoneOption? SelectedTimeZone
    {
        get => _selectedTimeZone;
        set => SetProperty(ref _selectedTimeZone, value);
    }

    /// <summary>
    /// Backward compatibility: Get the time zone identifier
    /// </summary>
    public string TimeZone
    {
        // Reads and writes the same field as SelectedTimeZone. With nothing selected, the getter
        // returns the machine's local zone id, which may not be in TimeZoneDatabase.
        get => _selectedTimeZone?.Identifier ?? TimeZoneInfo.Local.Id;
        set
        {
            // An identifier not in the list resolves to the first entry instead of null. The
            // notification names TimeZone, not SelectedTimeZone, because SetProperty takes the
            // caller's name.
            var selected = TimeZoneDatabase.AllTimeZones.FirstOrDefault(tz => tz.Identifier == value);
            SetProperty(ref _selectedTimeZone, selected ?? TimeZoneDatabase.AllTimeZones.First());
        }
    }

    public Availability Availability
    {
        get => _availability;
        set => SetProperty(ref _availability, value);
    }

    /// <summary>
    /// Whether to show email validation error
    /// </summary>
    public bool ShowEmailError
    {
        get => _showEmailError;
        set => SetProperty(ref _showEmailError, value);
    }

    /// <summary>
    /// Whether the current email is valid
    /// </summary>
    public bool IsEmailValid
    {
        get
        {
            // Computed on each read; no notification is raised for it when Email changes.
            if (string.IsNullOrWhiteSpace(Email))
                return false;

            try
            {
                var addr = new MailAddress(Email);
                return addr.Address == Email;
            }
            catch
            {
                return false;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Equality uses EqualityComparer&lt;T&gt;.Default, so reference-typed properties such as Phone
    /// or Availability notify only when a different instance is assigned. Changing a member of the
    /// existing object raises nothing here. Returns true when the value was stored and the event
    /// raised.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Phone number with country code
/// </summary>
public class PhoneNumber : INotifyPropertyChanged
{
    /// <summary>
    /// Defaults to the country with code "1" named United States; the null-forgiving operator
    /// assumes CountryCode.AllCountries holds such an entry.
    /// </summary>
    private CountryCode _country = CountryCode.AllCountries.Find(c => c.Code == "1" && c.Name == "United States")!;
    private string _number = "";

    public CountryCode Country
    {
        get => _country;
        set => SetProperty(ref _country, value);
    }

    public string Number
    {
        get => _number;
        set => SetProperty(ref _number, value);
    }

    /// <summary>
    /// With code "1" and number "5551234" this gives "+1 5551234". An empty number is returned as
    /// is, with no country prefix, and a null Code returns the number alone.
    /// </summary>
    public string FullNumber => Country?.Code != null && !string.IsNullOrEmpty(Number) 
        ? $"+{Country.Code} {Number}" 
        : Number ?? "";

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Availability and scheduling information
/// </summary>
public class Availability : INotifyPropertyChanged
{
    private List<string> _timePreferences = new();
    private string _additionalInfo = "";

    /// <summary>
    /// Replacing the list notifies; adding or removing items in place does not, because SetProperty
    /// compares references.
    /// </summary>
    public List<string> TimePreferences
    {
        get => _timePreferences;
        set => SetProperty(ref _timePreferences, value);
    }

    public string AdditionalInfo
    {
        get => _additionalInfo;
        set => SetProperty(ref _additionalInfo, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Study and test scheduling information
/// </summary>
public class StudyInfo : INotifyPropertyChanged
{
    private string _currentMaterials = "";
    /// <summary>
    /// A HashSet drops repeated product names; FromModels copies it to a list in whatever order the
    /// set enumerates.
    /// </summary>
    private HashSet<string> _currentProducts = new();
    private DateTime? _anticipatedTestDate;
    private bool _hasTestDate = false;
    private int _previousAttempts = 0;
    private List<ASTBTestScore> _testScores = new();

    public string CurrentMaterials
    {
        get => _currentMaterials;
        set => SetProperty(ref _currentMaterials, value);
    }

    /// <summary>
    /// Products the client is currently using.
    /// Distinct list — no duplicates, no order preserved.
    /// </summary>
    public HashSet<string> CurrentProducts
    {
        get => _currentProducts;
        set => SetProperty(ref _currentProducts, value);
    }

    public DateTime? AnticipatedTestDate
    {
        get => _anticipatedTestDate;
        set => SetProperty(ref _anticipatedTestDate, value);
    }

    /// <summary>
    /// Not tied to AnticipatedTestDate here: setting one leaves the other unchanged.
    /// </summary>
    public bool HasTestDate
    {
        get => _hasTestDate;
        set => SetProperty(ref _hasTestDate, value);
    }

    /// <summary>
    /// Kept separately from TestScores; nothing here keeps it equal to TestScores.Count.
    /// </summary>
    public int PreviousAttempts
    {
        get => _previousAttempts;
        set => SetProperty(ref _previousAttempts, value);
    }

    public List<ASTBTestScore> TestScores
    {
        get => _testScores;
        set => SetProperty(ref _testScores, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Individual ASTB test score with date
/// </summary>
public class ASTBTestScore
{
    /// <summary>
    /// ASTBTestScore has no change notification, so edits to an existing score's fields are not
    /// reported through StudyInfo.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public int AttemptNumber { get; set; }
    public DateTime TestDate { get; set; }
    public OARScore OAR { get; set; } = new OARScore();
    public ASTBScore ASTB { get; set; } = new ASTBScore();
}

/// <summary>
/// OAR test score
/// </summary>
public class OARScore
{
    /// <summary>
    /// A new score starts at OAR 20 and each ASTB part at 1. FromModels copies these as they are,
    /// using 0 only where OAR or ASTB itself is null.
    /// </summary>
    public int Score { get; set; } = 20;
}

/// <summary>
/// ASTB test scores
/// </summary>
public class ASTBScore
{
    public int AQR { get; set; } = 1;

    public int PFAR { get; set; } = 1;

    public int FOFAR { get; set; } = 1;
}
