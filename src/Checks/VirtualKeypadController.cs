using Avalonia.Input;
using Avalonia.Controls;
using Core;
using GalriNor.App.Services.Input;

namespace Checks;

/// <summary>
/// Owns the opt-in pen/mouse keypad presentation state without binding it to visual types.
/// </summary>
public sealed class VirtualKeypadController : IVirtualKeypad
{
    private VirtualKeypadMode _mode;

    public event EventHandler? StateChanged;

    public VirtualKeypadMode Mode
    {
        get => _mode;
        set
        {
            // Equal assignments raise no event; real changes raise StateChanged once even when
            // visibility stays the same.
            if (_mode == value)
            {
                return;
            }

            _mode = value;
            if (_mode == VirtualKeypadMode.Off)
            {
                SetVisible(false);
            }
            else if (_mode == VirtualKeypadMode.Pinned)
            {
                SetVisible(true);
            }
            else
            {
                // Any mode other than Off or Pinned starts hidden and shows only through Attach or
                // Show.
                SetVisible(false);
            }

            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsVisible
    {
        get;
        private set;
    }

    public bool IsPinned => Mode == VirtualKeypadMode.Pinned;

    public IInputElement? ActiveInputTarget { get; private set; }
    public bool IsCommandLineTarget { get; private set; }

    /// <summary>
    /// Makes the given text control the active target and shows the keypad unless the mode is off.
    /// The command line uses <see cref="Show"/> instead.
    /// </summary>
    public void Attach(Control control)
    {
        ActiveInputTarget = control;
        IsCommandLineTarget = false;

        // Off always wins: the target is still recorded but the keypad stays hidden.
        if (Mode == VirtualKeypadMode.Off)
        {
            SetVisible(false);
            return;
        }

        SetVisible(true);
    }

    public void Show()
    {
        ActiveInputTarget = null;
        IsCommandLineTarget = true;

        if (Mode == VirtualKeypadMode.Off)
        {
            SetVisible(false);
            return;
        }

        SetVisible(true);
    }

    /// <summary>Hides an automatically shown keypad unless it is pinned.</summary>
    public void Hide()
    {
        if (Mode == VirtualKeypadMode.Pinned)
        {
            return;
        }

        SetVisible(false);
    }

    public void Pin()
    {
        // Pin toggles, so calling it on a pinned keypad turns the keypad off rather than leaving
        // it pinned.
        Mode = Mode == VirtualKeypadMode.Pinned ? VirtualKeypadMode.Off : VirtualKeypadMode.Pinned;
    }

    /// <summary>
    /// Turns a pinned keypad off; otherwise hides an automatically shown keypad.
    /// </summary>
    public void Unpin()
    {
        if (Mode == VirtualKeypadMode.Pinned)
        {
            Mode = VirtualKeypadMode.Off;
        }
        else
        {
            Hide();
        }
    }

    /// <summary>Clears the active target, or does nothing when another element is the active target.</summary>
    public void ReleaseTarget(IInputElement? element = null)
    {
        // A null element releases unconditionally; a named one only releases when it is the
        // current target.
        if (element is not null && ActiveInputTarget != element)
        {
            return;
        }

        ActiveInputTarget = null;
        IsCommandLineTarget = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetVisible(bool value)
    {
        // Setting the same visibility raises no event, so callers may call it redundantly.
        if (IsVisible == value)
        {
            return;
        }

        IsVisible = value;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
