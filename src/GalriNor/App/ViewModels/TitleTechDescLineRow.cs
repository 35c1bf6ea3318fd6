/*
 * Holds one editable line of the title description grid: from and to labels, bearing parts and
 * distance as text, the from and to coordinates as numbers, and the adjoining entry. A row is
 * either created blank for padding or copied from a loaded TitleTechDescLineRequest, and the
 * dialog view model reads the properties back into a new request.
 */
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels
{
    public sealed class TitleTechDescLineRow : ViewModelBase
    {
        private string from = string.Empty;
        private string to = string.Empty;
        private string ns = string.Empty;
        private string degrees = string.Empty;
        private string minutes = string.Empty;
        private string ew = string.Empty;
        private string distance = string.Empty;
        private double fromY;
        private double fromX;
        private double toY;
        private double toX;
        private string adjoining = string.Empty;

        public TitleTechDescLineRow()
        {
        }

        /// <summary>
        /// Assigns the fields directly, so no change notifications fire during construction;
        /// strings are taken as they are, and only the setters turn null into empty.
        /// </summary>
        public TitleTechDescLineRow(TitleTechDescLineRequest source)
        {
            from = source.From;
            to = source.To;
            ns = source.Ns;
            degrees = source.Degrees;
            minutes = source.Minutes;
            ew = source.Ew;
            distance = source.Distance;
            fromY = source.FromY;
            fromX = source.FromX;
            toY = source.ToY;
            toX = source.ToX;
            adjoining = source.Adjoining;
        }

        /// <summary>
        /// Each text setter stores null as an empty string.
        /// </summary>
        public string From { get => from; set => SetProperty(ref from, value ?? string.Empty, nameof(From)); }
        public string To { get => to; set => SetProperty(ref to, value ?? string.Empty, nameof(To)); }
        public string Ns { get => ns; set => SetProperty(ref ns, value ?? string.Empty, nameof(Ns)); }
        public string Degrees { get => degrees; set => SetProperty(ref degrees, value ?? string.Empty, nameof(Degrees)); }
        public string Minutes { get => minutes; set => SetProperty(ref minutes, value ?? string.Empty, nameof(Minutes)); }
        public string Ew { get => ew; set => SetProperty(ref ew, value ?? string.Empty, nameof(Ew)); }
        public string Distance { get => distance; set => SetProperty(ref distance, value ?? string.Empty, nameof(Distance)); }
        /// <summary>
        /// Coordinates are plain doubles and stay 0 on blank rows.
        /// </summary>
        public double FromY { get => fromY; set => SetProperty(ref fromY, value, nameof(FromY)); }
        public double FromX { get => fromX; set => SetProperty(ref fromX, value, nameof(FromX)); }
        public double ToY { get => toY; set => SetProperty(ref toY, value, nameof(ToY)); }
        public double ToX { get => toX; set => SetProperty(ref toX, value, nameof(ToX)); }
        public string Adjoining { get => adjoining; set => SetProperty(ref adjoining, value ?? string.Empty, nameof(Adjoining)); }
    }
}
