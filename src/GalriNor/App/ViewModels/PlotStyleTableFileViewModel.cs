/*
 * Copies a plot style table's name, path, description, modification time, default flag and
 * validity into read-only fields once at construction, so these values do not follow later changes
 * to the source object. IsCurrent is the only mutable state and raises change notification through
 * SetProperty. The two text properties turn the default flag and the optional timestamp into
 * localized display strings.
 */
using System;

using Localization;
using Workflows;

namespace GalriNor.App.ViewModels
{
    public sealed class PlotStyleTableFileViewModel : ViewModelBase
    {
        private readonly string name;
        private readonly string fullPath;
        private readonly string description;
        private readonly DateTime? lastModified;
        private readonly bool isDefault;
        private readonly bool isValid;
        private bool isCurrent;

        public PlotStyleTableFileViewModel(IPlotStyleTableInfo plotStyleTableFile)
        {
            name = plotStyleTableFile.Name;
            fullPath = plotStyleTableFile.FullPath;
            description = plotStyleTableFile.Description;
            lastModified = plotStyleTableFile.LastModified;
            isDefault = plotStyleTableFile.IsDefault;
            isValid = plotStyleTableFile.IsValid;
        }

        public string Name => name;
        public string FullPath => fullPath;
        public string Description => description;
        public DateTime? LastModified => lastModified;
        public bool IsDefault => isDefault;
        public bool IsValid => isValid;
        /// <summary>
        /// Picks one of two localized labels by IsDefault, with non-default tables taking the first
        /// branch.
        /// </summary>
        public string TypeText
        {
            get
            {
                if (!IsDefault)
                {
                    return StringTable.EPD();
                }

                return StringTable.EPd();
            }
        }

        /// <summary>
        /// A null timestamp shows a localized placeholder. Otherwise DateTime.ToString() formats
        /// the value with the current culture.
        /// </summary>
        public string LastModifiedText => lastModified?.ToString() ?? StringTable.bHP();

        public bool IsCurrent
        {
            get => isCurrent;
            set => SetProperty(ref isCurrent, value, nameof(IsCurrent));
        }
    }
}
