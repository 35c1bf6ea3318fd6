/*
 * Immutable rows for a Save As file list, plus two display helpers: a folder or file icon and a
 * day-first modification time.
 */
using System;

namespace GalriNor.App.ViewModels
{
    public sealed record SaveAsFileSystemItem(
        string Name,
        string FullPath,
        bool IsFolder,
        string Type,
        string Size,
        DateTime LastModified)
    {
        public string Icon => IsFolder ? "📁" : "📄";

        /// <summary>
        /// Day-first, 24-hour format; for example, 5 March at 14:07 shows as 05.03.yyyy 14:07.
        /// </summary>
        public string LastModifiedDisplay => LastModified.ToString("dd.MM.yyyy HH:mm");
    }
}
