/*
 * Lists the access levels for title OCR. MigrateOnly is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum TitleOcrAccessMode
{
    MigrateOnly,
    LockModeHaltOnly,
    TemporaryAccess
}
