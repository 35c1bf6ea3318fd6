/*
 * Lists the signature states of the integrity manifest, as five positional members.
 */
namespace GalriNor.App.Services.Integrity;

internal enum IntegrityManifestSignatureState
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third
}
