/*
 * Provides view models for a customisable toolbar. ToolbarGroupViewModel holds a group's fixed id,
 * title and command items, plus layout state: dock zone, orientation, order, visibility and
 * floating position. Setters on that state also notify the computed properties that depend on
 * them, and ToLayout turns the state into a ToolbarGroupLayout. ToolbarCommandItemViewModel holds
 * one button's display data and toggle state. Its computed flags decide whether the button shows a
 * step number, an icon or fallback text.
 */
using Avalonia.Layout;
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalriNor.App.ViewModels
{
    public sealed class ToolbarGroupViewModel : ViewModelBase
    {
        private bool isVisible;
        /// <summary>
        /// Compared without regard to case against the floating dock-zone label to derive
        /// IsFloating.
        /// </summary>
        private string dockZone;
        private Orientation orientation;
        private int order;
        private double floatingLeft;
        private double floatingTop;
        private bool isBeingDragged;
        private readonly string id;
        private readonly string title;
        private readonly ObservableCollection<ToolbarCommandItemViewModel> items;

        /// <summary>
        /// Orientation text must not be null; "Vertical" in any case gives Vertical, and any other
        /// text, including "vertical " with a trailing space, gives Horizontal.
        /// </summary>
        public ToolbarGroupViewModel(
            string id,
            string title,
            string dockZone,
            string orientation,
            int order,
            bool isVisible,
            IEnumerable<ToolbarCommandItemViewModel> items)
        {
            this.id = id;
            this.title = title;
            this.dockZone = dockZone;
            this.orientation = orientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase)
                ? Orientation.Vertical
                : Orientation.Horizontal;
            this.order = order;
            this.isVisible = isVisible;
            // The items are copied into a new collection, so later changes to the source sequence
            // are not seen; floating position stays 0 in this overload.
            var itemCollection = new ObservableCollection<ToolbarCommandItemViewModel>();
            foreach (ToolbarCommandItemViewModel item in items)
            {
                itemCollection.Add(item);
            }

            this.items = itemCollection;
        }

        public ToolbarGroupViewModel(
            string id,
            string title,
            string dockZone,
            string orientation,
            int order,
            bool isVisible,
            double floatingLeft,
            double floatingTop,
            IEnumerable<ToolbarCommandItemViewModel> items)
            : this(id, title, dockZone, orientation, order, isVisible, items)
        {
            // Stored as given, so the clamp to zero in FloatingLeft and FloatingTop applies only
            // to later assignments.
            this.floatingLeft = floatingLeft;
            this.floatingTop = floatingTop;
        }

        public string Id => id;

        public string Title => title;

        public ObservableCollection<ToolbarCommandItemViewModel> Items => items;

        public bool HasCommandItems => Items.Count > 0;

        /// <summary>
        /// Exact ordinal match of the group id against the menu name constants.
        /// </summary>
        public bool IsLayersGroup => string.Equals(Id, global::Alignment.MenuNames.LayersMenu, StringComparison.Ordinal);

        public bool IsPropertiesGroup => string.Equals(Id, global::Alignment.MenuNames.PropertiesMenu, StringComparison.Ordinal);

        public bool ShowsCadPropertyControls => IsLayersGroup || IsPropertiesGroup;

        public Orientation Orientation
        {
            get => orientation;
            set
            {
                // The three computed orientation properties are re-notified only when the value
                // actually changes.
                if (SetProperty(ref orientation, value, nameof(Orientation)))
                {
                    OnPropertyChanged(nameof(IsVertical));
                    OnPropertyChanged(nameof(IsHorizontal));
                    OnPropertyChanged(nameof(HeaderOrientation));
                }
            }
        }

        /// <summary>
        /// The header runs across the bar, so a vertical bar gets a horizontal header and a
        /// horizontal bar gets a vertical one.
        /// </summary>
        public Orientation HeaderOrientation => Orientation == Orientation.Vertical
            ? Orientation.Horizontal
            : Orientation.Vertical;

        public bool IsVertical => Orientation == Orientation.Vertical;

        public bool IsHorizontal => Orientation == Orientation.Horizontal;

        public bool IsFloating => DockZone.Equals(global::Alignment.Labels.Toolbar.DockZoneFloating, StringComparison.OrdinalIgnoreCase);

        public bool IsBeingDragged
        {
            get => isBeingDragged;
            set => SetProperty(ref isBeingDragged, value, nameof(IsBeingDragged));
        }

        public string DockZone
        {
            get => dockZone;
            set
            {
                // IsFloating depends on the zone name, so it is re-notified with every real
                // change.
                if (SetProperty(ref dockZone, value, nameof(DockZone)))
                {
                    OnPropertyChanged(nameof(IsFloating));
                }
            }
        }

        public int Order
        {
            get => order;
            set => SetProperty(ref order, value, nameof(Order));
        }

        public bool IsVisible
        {
            get => isVisible;
            set => SetProperty(ref isVisible, value, nameof(IsVisible));
        }

        public double FloatingLeft
        {
            get => floatingLeft;
            // Negative positions are clamped, so -12 is stored as 0.
            set => SetProperty(ref floatingLeft, Math.Max(0, value), nameof(FloatingLeft));
        }

        public double FloatingTop
        {
            get => floatingTop;
            set => SetProperty(ref floatingTop, Math.Max(0, value), nameof(FloatingTop));
        }

        /// <summary>
        /// Orientation.ToString() yields "Vertical" or "Horizontal", text that the constructor
        /// parses back to the same value.
        /// </summary>
        public ToolbarGroupLayout ToLayout()
        {
            return new ToolbarGroupLayout
            {
                Id = Id,
                IsVisible = IsVisible,
                DockZone = DockZone,
                Orientation = Orientation.ToString(),
                Order = Order,
                FloatingLeft = FloatingLeft,
                FloatingTop = FloatingTop,
            };
        }
    }

    public sealed partial class ToolbarCommandItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the toolbar toggle that shows or hides the block-handles layer.
        /// </summary>
        public static string BllLocationCommandName => global::Localization.StringTable.GetString16719();

        /// <summary>
        /// Fixed at construction, along with the other readonly fields; only the two toggle flags
        /// change afterwards.
        /// </summary>
        private readonly string commandName;
        private readonly string displayName;
        private bool isToggleActive;
        private bool isToggleEnabled = true;
        private readonly string iconKey;
        private readonly string iconBrushKey;
        private readonly string fallbackText;
        private readonly int? stepNumber;
        private readonly double widthMultiplier;
        private readonly bool isSeparator;
        private readonly bool isEscButton;
        private readonly bool isToggleButton;
        private readonly string toolTip;

        /// <summary>
        /// Delegates with no step number, so the button uses an icon or fallback text.
        /// </summary>
        public ToolbarCommandItemViewModel(
            string commandName,
            string displayName,
            string toolTip,
            string iconKey,
            string iconBrushKey,
            string? fallbackText,
            bool isSeparator = false,
            double widthMultiplier = 1,
            bool isEscButton = false,
            bool isToggleButton = false)
            : this(commandName, displayName, toolTip, iconKey, iconBrushKey, fallbackText, null, isSeparator, widthMultiplier, isEscButton, isToggleButton)
        {
        }

        public ToolbarCommandItemViewModel(
            string commandName,
            string displayName,
            string toolTip,
            string iconKey,
            string iconBrushKey,
            string? fallbackText,
            int? stepNumber,
            bool isSeparator = false,
            double widthMultiplier = 1,
            bool isEscButton = false,
            bool isToggleButton = false)
        {
            this.commandName = commandName;
            this.displayName = displayName;
            this.toolTip = toolTip;
            this.iconKey = iconKey;
            this.iconBrushKey = iconBrushKey;
            // A blank fallback is derived from the command name or display name.
            this.fallbackText = string.IsNullOrWhiteSpace(fallbackText)
                ? CreateFallbackText(commandName, displayName)
                : fallbackText;
            this.stepNumber = stepNumber;
            this.isSeparator = isSeparator;
            // A width multiplier of zero or less, such as 0 or -2, becomes 1.
            this.widthMultiplier = widthMultiplier > 0 ? widthMultiplier : 1d;
            this.isEscButton = isEscButton;
            this.isToggleButton = isToggleButton;
        }

        public string CommandName => commandName;

        public string DisplayName => displayName;

        public string ToolTip => toolTip;

        public string IconKey => iconKey;

        public string IconBrushKey => iconBrushKey;

        public string FallbackText => fallbackText;

        public int? StepNumber => stepNumber;

        public string StepNumberText => StepNumber?.ToString() ?? string.Empty;

        /// <summary>
        /// Two-digit steps such as 10 or 12 use size 11; steps below 10 and a missing step use 13.
        /// </summary>
        public double StepFontSize => StepNumber is >= 10 ? 11 : 13;

        public double WidthMultiplier => widthMultiplier;

        public bool HasIcon => !string.IsNullOrWhiteSpace(IconKey);

        /// <summary>
        /// A button with a step number shows the number in place of its icon.
        /// </summary>
        public bool IsStepIcon => StepNumber.HasValue;

        /// <summary>
        /// Display order of preference is step number first, then icon, then fallback text, and
        /// only one of them applies.
        /// </summary>
        public bool IsStandardIconVisible => !IsStepIcon && HasIcon;

        public bool HasFallbackText => !IsStepIcon && !HasIcon && !string.IsNullOrWhiteSpace(FallbackText);

        public bool IsSeparator => isSeparator;

        public bool IsEscButton => isEscButton;

        public bool IsToggleButton => isToggleButton;

        public bool IsToggleActive
        {
            get => isToggleActive;
            set => SetProperty(ref isToggleActive, value, nameof(IsToggleActive));
        }

        public bool IsToggleEnabled
        {
            get => isToggleEnabled;
            set
            {
                // IsToggleMissing is re-notified because it depends on this flag.
                if (SetProperty(ref isToggleEnabled, value, nameof(IsToggleEnabled)))
                {
                    OnPropertyChanged(nameof(IsToggleMissing));
                }
            }
        }

        /// <summary>
        /// True only for toggle buttons that have been disabled.
        /// </summary>
        public bool IsToggleMissing => IsToggleButton && !IsToggleEnabled;

        /// <summary>
        /// Uses the command name, or the display name when the command name is blank, upper-cased
        /// and cut to four characters, so "Calculate" gives "CALC" and "Open" gives "OPEN"; when
        /// both are blank it returns "BH".
        /// </summary>
        private static string CreateFallbackText(string commandName, string displayName)
        {
            string source = string.IsNullOrWhiteSpace(commandName) ? displayName : commandName;
            return string.IsNullOrWhiteSpace(source) ? "BH" : source.Length > 4 ? source.Substring(0, 4).ToUpperInvariant() : source.ToUpperInvariant();
        }
    }
}
