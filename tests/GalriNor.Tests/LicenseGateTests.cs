using Checks;
using GalriNor.App.Services.Commands;
using LicenseGuard;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class LicenseGateTests
{
    /// <summary>
    /// The gate as the main window builds it, over a licence service with no stored licence: a
    /// command of the registry that requires a licence is refused with the gate's message, and a
    /// licence-exempt one is allowed.
    /// </summary>
    [Fact]
    public async Task UnlicensedGateRefusesLicensedCommandsAndAllowsExemptOnes()
    {
        using var home = new UserFolderScope();
        var registry = CadCommandRegistry.CreateDefault();
        CadCommandInfo licensed = registry.Commands.First(command => command.RequiresLicense);
        CadCommandInfo exempt = registry.Commands.First(command => !command.RequiresLicense);
        var gate = new LicenseGate(new LicenseService(null, null, null, null, null, null), null, null);

        // Before the first load nothing licensed runs.
        Assert.False(gate.IsCommandAllowed(licensed));

        await gate.InitializeAsync();
        Assert.True(gate.CurrentState.IsInitialized);
        Assert.False(gate.CurrentState.CanRunCommands);
        Assert.False(gate.IsCommandAllowed(licensed));
        var refused = await gate.EvaluateAsync(licensed);
        Assert.False(refused.IsAllowed);
        Assert.StartsWith(licensed.Name, gate.BuildMessage(licensed, refused));

        Assert.True(gate.IsCommandAllowed(exempt));
        Assert.True((await gate.EvaluateAsync(exempt)).IsAllowed);
    }

    /// <summary>
    /// Enforcement cannot be switched off: neither an override of false nor the environment value
    /// that would disable it does so while disabling is not allowed.
    /// </summary>
    [Fact]
    public void EnforcementCannotBeTurnedOff()
    {
        Assert.True(LicenseGate.ResolveEnforcement(false, null, allowsDisabling: false));
        Assert.True(LicenseGate.ResolveEnforcement(null, StringTable.n(), allowsDisabling: false));
        Assert.True(LicenseGate.ResolveEnforcement(null, StringTable.bLg(), allowsDisabling: false));
        Assert.False(LicenseGate.ResolveEnforcement(null, StringTable.n(), allowsDisabling: true));
    }
}
