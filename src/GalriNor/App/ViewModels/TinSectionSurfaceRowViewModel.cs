/*
 * Wraps one TIN surface entity as a bindable row that holds the surface's identity, a show flag, a
 * base flag and a display colour and line style. The identity values are fixed at construction.
 * Requests to make this row the base surface, or to hide the current base, are passed to the
 * parent dialog's MakeBaseSurfaceRow. The base flag itself changes only through ApplyBaseFlag or
 * CopyStateFrom. ToSelection takes a snapshot of the row's current state as a
 * TinSectionSurfaceSelection.
 */
using SolroVan;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using System;

namespace GalriNor.App.ViewModels
{
    public sealed class TinSectionSurfaceRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Parent dialog that coordinates which single row is the base; the Show and IsBase setters
        /// call back into it.
        /// </summary>
        private readonly TinSectionDialogViewModel _parent;
        private readonly Guid surfaceEntityId = Guid.Empty;
        private bool show;
        private bool isBase;
        private readonly string surfaceName = string.Empty;
        private readonly string layer = string.Empty;
        private readonly string objectHandle = string.Empty;
        private string displayColor = SectionSurfaceDisplayDefaults.DefaultDisplayColor;
        private string lineStyle = SectionSurfaceDisplayDefaults.DefaultLineStyle;

        public TinSectionSurfaceRowViewModel(TinSectionDialogViewModel parent, ScTinSurface surface)
        {
            _parent = parent;
            surfaceEntityId = surface.Id;
            // A null, empty or whitespace surface name is replaced with the shared unnamed-surface
            // default.
            surfaceName = string.IsNullOrWhiteSpace(surface.Surface.Name) ? TinSurfaceNameDefaults.UnnamedTinSurfaceName : surface.Surface.Name;
            layer = surface.LayerName;
            objectHandle = surface.Handle;
            // Goes through the property setters rather than the fields, so blank values fall back
            // to the defaults and other values are trimmed.
            DisplayColor = string.IsNullOrWhiteSpace(surface.ColorName) ? SectionSurfaceDisplayDefaults.DefaultDisplayColor : surface.ColorName;
            LineStyle = string.IsNullOrWhiteSpace(surface.LineTypeName) ? SectionSurfaceDisplayDefaults.DefaultLineStyle : surface.LineTypeName;
        }

        public Guid SurfaceEntityId => surfaceEntityId;
        public string SurfaceName => surfaceName;
        public string Layer => layer;
        public string ObjectHandle => objectHandle;
        /// <summary>
        /// Combined label read by the view, for example DisplayColor "Red" and LineStyle "Dashed"
        /// give "Red / Dashed".
        /// </summary>
        public string ColorStyle => DisplayColor + " / " + LineStyle;

        public bool Show
        {
            get => show;
            set
            {
                // A base row cannot be hidden: unchecking Show on it asks the parent to reassert
                // this row as base and leaves show unchanged.
                if (IsBase && value == false)
                {
                    _parent.MakeBaseSurfaceRow(this);
                    return;
                }
                SetProperty(ref show, value, nameof(Show));
            }
        }

        public bool IsBase
        {
            get => isBase;
            set
            {
                // Assigning false is ignored; only true is forwarded to the parent, which decides
                // how the flag is applied.
                if (value)
                {
                    _parent.MakeBaseSurfaceRow(this);
                }
            }
        }

        public string DisplayColor
        {
            get => displayColor;
            set
            {
                // Blank input becomes the default and other input is trimmed; ColorStyle is
                // re-notified only when the stored value actually changes, so " Red " after "Red"
                // raises nothing.
                if (SetProperty(ref displayColor, string.IsNullOrWhiteSpace(value) ? SectionSurfaceDisplayDefaults.DefaultDisplayColor : value.Trim(), nameof(DisplayColor)))
                {
                    OnPropertyChanged(nameof(ColorStyle));
                }
            }
        }

        public string LineStyle
        {
            get => lineStyle;
            set
            {
                if (SetProperty(ref lineStyle, string.IsNullOrWhiteSpace(value) ? SectionSurfaceDisplayDefaults.DefaultLineStyle : value.Trim(), nameof(LineStyle)))
                {
                    OnPropertyChanged(nameof(ColorStyle));
                }
            }
        }

        /// <summary>
        /// Called to set the base flag directly; when the flag becomes true the row is also shown,
        /// and clearing it leaves Show as it is.
        /// </summary>
        internal void ApplyBaseFlag(bool value)
        {
            if (SetProperty(ref isBase, value, nameof(IsBase)) && value)
            {
                // isBase is already true here, so the Show setter's hide guard cannot fire because
                // value is true.
                Show = true;
            }
        }

        /// <summary>
        /// Writes show and isBase straight into the fields so the Show and IsBase setters, which
        /// call the parent, are bypassed, and then raises both notifications by hand; identity
        /// fields are not copied.
        /// </summary>
        internal void CopyStateFrom(TinSectionSurfaceRowViewModel source)
        {
            show = source.Show;
            isBase = source.IsBase;
            DisplayColor = source.DisplayColor;
            LineStyle = source.LineStyle;
            OnPropertyChanged(nameof(Show));
            OnPropertyChanged(nameof(IsBase));
        }

        internal TinSectionSurfaceSelection ToSelection()
        {
            return new TinSectionSurfaceSelection(
                SurfaceEntityId,
                SurfaceName,
                Layer,
                ObjectHandle,
                Show,
                IsBase,
                DisplayColor,
                LineStyle);
        }
    }
}
