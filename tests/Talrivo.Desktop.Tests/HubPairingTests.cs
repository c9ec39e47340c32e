/*
 * Tests phone pairing on a fresh database: pairing the same device again replaces its earlier
 * token, and a revoked token can no longer be found.
 */
using Talrivo.Desktop.Data;
using Xunit;

namespace Talrivo.Desktop.Tests;

// The hub sessions log through WPF's dispatcher and cannot run here; these test the pairing they rest on.
public class HubPairingTests
{
    public HubPairingTests() => TestData.FreshDb();

    [Fact]
    public void Pairing_ANewPairingRevokesTheDevicesEarlierToken()
    {
        string first = PairedPhoneRepository.Pair("device-1", "Kasa telefonu");
        string other = PairedPhoneRepository.Pair("device-2", "Depo");
        // Re-pairing device-1 replaces its entry, and device-2 is left alone, so exactly two
        // pairings remain.
        string second = PairedPhoneRepository.Pair("device-1", "Kasa telefonu 2");

        Assert.Null(PairedPhoneRepository.FindByToken(first));
        Assert.Equal("Kasa telefonu 2", PairedPhoneRepository.FindByToken(second)!.Name);
        Assert.Equal("device-2", PairedPhoneRepository.FindByToken(other)!.DeviceId);
        Assert.Equal(2, PairedPhoneRepository.All().Count);
    }

    [Fact]
    public void Pairing_ARevokedTokenIsNotFound()
    {
        string token = PairedPhoneRepository.Pair("device-1", "Kasa telefonu");
        // Revoke takes the row Id, which is looked up here through the token.
        PairedPhoneRepository.Revoke(PairedPhoneRepository.FindByToken(token)!.Id);

        Assert.Null(PairedPhoneRepository.FindByToken(token));
        Assert.Empty(PairedPhoneRepository.All());
    }
}
