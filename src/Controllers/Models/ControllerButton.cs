/*
 * Models one digital button of a controller: its pressed state, position and mapped action, with
 * change notifications raised only when a stored value differs. Each instance gets a fresh Guid on
 * construction, and that Id takes part in equality, so buttons are told apart by identity as well
 * as by Name and Index.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuadeLia.Controllers.Models;

public class ControllerButton : INotifyPropertyChanged, IEquatable<ControllerButton>
{
    // Backing fields
    private Guid _id;
    private string _name;
    private int _index;
    private bool _pressed;
    private ControllerAction _mappedAction;

    public Guid Id
    {
        get => _id;
        set { if (_id != value) { _id = value; OnPropertyChanged(); } }
    }

    public string Name
    {
        get => _name;
        set { if (_name != value) { _name = value; OnPropertyChanged(); } }
    }

    public int Index
    {
        get => _index;
        set { if (_index != value) { _index = value; OnPropertyChanged(); } }
    }

    public bool Pressed
    {
        get => _pressed;
        set { if (_pressed != value) { _pressed = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Read-only alias of Index; it raises no change notification of its own when Index changes.
    /// </summary>
    public int ButtonIndex => Index;

    public ControllerAction MappedAction
    {
        get => _mappedAction;
        set { if (_mappedAction != value) { _mappedAction = value; OnPropertyChanged(); } }
    }

    // Constructor
    public ControllerButton()
    {
        _id = Guid.NewGuid();
        _name = "Unknown";
        _index = 0;
        _pressed = false;
        _mappedAction = ControllerAction.Unassigned;
    }

    public ControllerButton(string name, int index, bool pressed = false, ControllerAction mappedAction = ControllerAction.Unassigned)
    {
        _id = Guid.NewGuid();
        _name = name;
        _index = index;
        _pressed = pressed;
        _mappedAction = mappedAction;
    }

    public ControllerButton Copy()
    {
        // The initializer overwrites the new Guid from the constructor with this button's Id, so
        // the copy compares equal to the original.
        return new ControllerButton(Name, Index, Pressed, MappedAction)
        {
            Id = Id
        };
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // IEquatable implementation
    public bool Equals(ControllerButton? other)
    {
        if (other is null) return false;
        // Pressed and MappedAction are left out, so state and mapping changes never affect
        // equality or the hash. Buttons with equal Name and Index but different Ids are unequal.
        return Id == other.Id && Index == other.Index && Name == other.Name;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerButton);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Index, Name);
    }
}
