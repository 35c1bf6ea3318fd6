/*
 * Holds display text and the back-sight flag for the traverse conversion dialog, and packages that
 * flag with the caller's chosen action into a result.
 */
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels
{
    public sealed class ConvertTraverseDialogViewModel : ViewModelBase
    {
        private string statusMessage = "* First point, to the normal forward sight. The rest are backward sights. (Excepting the very last one)";
        private bool hasBackSightPoint;

        public ConvertTraverseDialogViewModel()
        {
        }

        /// <summary>
        /// The next three properties are fixed display strings shown in the dialog; nothing here
        /// reads or parses them.
        /// </summary>
        public string SupportedBlockNames => "PNT-TIE, PNT-STA, RPP, RRP";

        public string SourceTraverseLayer => "DATATIE-TRAVERSE";

        public string TargetTraverseLayers => "Control, Survey-Sec-Points, Survey-Foot-Point, Survey-Temp-Points";

        public bool HasBackSightPoint
        {
            get => hasBackSightPoint;
            set
            {
                // BackSightButtonText is computed from this flag, so its change is announced only
                // when the flag actually changes.
                if (SetProperty(ref hasBackSightPoint, value))
                {
                    OnPropertyChanged(nameof(BackSightButtonText));
                }
            }
        }

        public string BackSightButtonText => HasBackSightPoint ? "Change Back Sight" : "Add Back Sight";

        public string StatusMessage
        {
            get => statusMessage;
            // Null is stored as an empty string, so bound text never sees null.
            set => SetProperty(ref statusMessage, value ?? string.Empty, nameof(StatusMessage));
        }

        public ConvertTraverseDialogResult BuildResult(ConvertTraverseDialogAction action)
        {
            return new ConvertTraverseDialogResult(action, HasBackSightPoint);
        }
    }
}
