/*
 * A volume computation method selector with three members.
 */
namespace GalriNor.App.Services.Terrain;

public enum VolumeComputationMethod
{
    First,
    FirstAlt,
    Second
}
