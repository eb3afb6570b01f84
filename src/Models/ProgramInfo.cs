/*
 * Holds the client's service status, branch, entrance program and job choices as an observable
 * object, and turns each enum into the label that ConsultationBookingData.FromModels saves.
 * Changing DesiredBranch recomputes the branch-specific program and job lists and announces them.
 * It then replaces any current choice the new branch does not offer. Choosing Civilian status also
 * resets CurrentBranch to None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace QuadeLia.Models;

/// <summary>
/// Program and service information
/// </summary>
public class ProgramInfo : INotifyPropertyChanged
{
    private string _program = "";
    private string _additionalNotes = "";
    private ServiceStatus _serviceStatus;
    private MilitaryBranch _currentBranch;
    /// <summary>
    /// DesiredBranch starts at Navy, so the Navy program and job lists apply from construction; the
    /// other enum fields start at their default values.
    /// </summary>
    private MilitaryBranch _desiredBranch = MilitaryBranch.Navy;
    private EntranceProgram _entranceProgram;
    private MilitaryJob _desiredJob;
    private string _otherJobSpecification = "";

    public string Program
    {
        get => _program;
        set => SetProperty(ref _program, value);
    }

    public string AdditionalNotes
    {
        get => _additionalNotes;
        set => SetProperty(ref _additionalNotes, value);
    }

    public ServiceStatus ServiceStatus
    {
        get => _serviceStatus;
        set 
        {
            if (SetProperty(ref _serviceStatus, value))
            {
                // Auto-set current branch based on service status
                if (value == ServiceStatus.Civilian)
                {
                    // Set through the property, so CurrentBranch raises its own notification; any
                    // other status leaves CurrentBranch as it was.
                    CurrentBranch = MilitaryBranch.None;
                }
                // Raised again, so the last ServiceStatus notification comes after CurrentBranch
                // has been updated.
                OnPropertyChanged(nameof(ServiceStatus));
            }
        }
    }

    public MilitaryBranch CurrentBranch
    {
        get => _currentBranch;
        set => SetProperty(ref _currentBranch, value);
    }

    public MilitaryBranch DesiredBranch
    {
        get => _desiredBranch;
        set 
        {
            // SetProperty stores the new branch before the list getters below read it, so they
            // already reflect it.
            if (SetProperty(ref _desiredBranch, value))
            {
                OnPropertyChanged(nameof(AvailableEntrancePrograms));
                OnPropertyChanged(nameof(AvailableJobs));
                // Example: switching from Navy to CoastGuard with USNA chosen, USNA is not in OCS,
                // CSPI, USCGA, so EntranceProgram becomes OCS. Switching from Navy to Marines with
                // ROTC keeps ROTC. Every list is non-empty, so FirstOrDefault returns its first
                // entry.
                if (!AvailableEntrancePrograms.Contains(EntranceProgram))
                {
                    EntranceProgram = AvailableEntrancePrograms.FirstOrDefault();
                }
                if (!AvailableJobs.Contains(DesiredJob))
                {
                    // Likewise, NavalAviator becomes CoastGuardPilot under CoastGuard, while Other
                    // survives every branch change because each job list includes it.
                    DesiredJob = AvailableJobs.FirstOrDefault();
                }
            }
        }
    }

    public EntranceProgram EntranceProgram
    {
        get => _entranceProgram;
        set => SetProperty(ref _entranceProgram, value);
    }

    public MilitaryJob DesiredJob
    {
        get => _desiredJob;
        set => SetProperty(ref _desiredJob, value);
    }

    public string OtherJobSpecification
    {
        get => _otherJobSpecification;
        set => SetProperty(ref _otherJobSpecification, value);
    }

    public IEnumerable<EntranceProgram> AvailableEntrancePrograms
    {
        get
        {
            // Builds a new array on each read. Navy, Marines and CoastGuard have their own lists,
            // and every other branch, None included, offers only OCS.
            return DesiredBranch switch
            {
                MilitaryBranch.Navy => new[] { EntranceProgram.OCS, EntranceProgram.ROTC, EntranceProgram.USNA, EntranceProgram.USMMA },
                MilitaryBranch.Marines => new[] { EntranceProgram.OCS, EntranceProgram.ROTC, EntranceProgram.PLC, EntranceProgram.USNA, EntranceProgram.USMMA },
                MilitaryBranch.CoastGuard => new[] { EntranceProgram.OCS, EntranceProgram.CSPI, EntranceProgram.USCGA },
                _ => new[] { EntranceProgram.OCS }
            };
        }
    }

    public IEnumerable<MilitaryJob> AvailableJobs
    {
        get
        {
            // Same pattern as the program list: branches outside Navy, Marines and CoastGuard
            // offer only Other.
            return DesiredBranch switch
            {
                MilitaryBranch.Navy => new[] { MilitaryJob.NavalAviator, MilitaryJob.NavalFlightOfficer, MilitaryJob.SurfaceWarfare, MilitaryJob.SubmarineOfficer, MilitaryJob.Other },
                MilitaryBranch.Marines => new[] { MilitaryJob.MarinePilot, MilitaryJob.Other },
                MilitaryBranch.CoastGuard => new[] { MilitaryJob.CoastGuardPilot, MilitaryJob.Other },
                _ => new[] { MilitaryJob.Other }
            };
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The ServiceStatus and DesiredBranch setters use the return value so their follow-up steps
    /// run only when the value actually changed.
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
/// Extension methods for enums to provide user-friendly display names
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// FromModels saves these labels, so editing a string changes stored booking data. Values
    /// without a case, such as an undefined number cast to the enum, fall back to ToString().
    /// </summary>
    public static string GetDisplayName(this ServiceStatus status)
    {
        return status switch
        {
            ServiceStatus.Civilian => "Civilian",
            ServiceStatus.ActiveDuty => "Active Duty",
            ServiceStatus.NationalGuard => "Guard",
            ServiceStatus.Reserve => "Reserve",
            _ => status.ToString()
        };
    }

    public static string GetDisplayName(this MilitaryBranch branch)
    {
        return branch switch
        {
            MilitaryBranch.None => "None",
            MilitaryBranch.Navy => "U.S. Navy (USN)",
            MilitaryBranch.Marines => "U.S. Marine Corps (USMC)",
            MilitaryBranch.CoastGuard => "U.S. Coast Guard (USCG)",
            MilitaryBranch.AirForce => "U.S. Air Force (USAF)",
            MilitaryBranch.Army => "U.S. Army (USA)",
            MilitaryBranch.SpaceForce => "U.S. Space Force (USSF)",
            _ => branch.ToString()
        };
    }

    public static string GetDisplayName(this EntranceProgram program)
    {
        return program switch
        {
            EntranceProgram.OCS => "Officer Candidate School (OCS)",
            EntranceProgram.ROTC => "Reserve Officer Training Corps (ROTC)",
            EntranceProgram.USNA => "U.S. Naval Academy (USNA)",
            EntranceProgram.PLC => "Platoon Leaders Class (PLC)",
            EntranceProgram.CSPI => "College Student Pre-commissioning Initiative (CSPI)",
            EntranceProgram.USCGA => "U.S. Coast Guard Academy (USCGA)",
            EntranceProgram.USMMA => "Merchant Marine Academy (USMMA)",
            _ => program.ToString()
        };
    }

    public static string GetDisplayName(this MilitaryJob job)
    {
        return job switch
        {
            MilitaryJob.NavalAviator => "Naval Aviator (Pilot)",
            MilitaryJob.NavalFlightOfficer => "Naval Flight Officer (NFO)",
            MilitaryJob.SurfaceWarfare => "Surface Warfare Officer (SWO)",
            MilitaryJob.SubmarineOfficer => "Submarine Officer",
            MilitaryJob.MarinePilot => "Marine Corps Pilot",
            MilitaryJob.CoastGuardPilot => "Coast Guard Pilot",
            MilitaryJob.Other => "Other (Please Specify)",
            _ => job.ToString()
        };
    }
}
