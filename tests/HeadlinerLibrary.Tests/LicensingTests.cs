/*
 * Checks license activation against a key pair made inside the test. LicenseState holds a data
 * folder and only the signer's public half, and each key comes from Licensing.Sign over a
 * LicensePayload. Every refusal throws ArgumentException with its own message. A good key with a
 * matching name unlocks, and that unlock persists in the folder. TrialSample is checked on a
 * ten-item list.
 */
using System.Security.Cryptography;
using HeadlinerLibrary.Server;

namespace HeadlinerLibrary.Tests;

/// <summary>Keys checked against a throwaway key pair made here; no key ships with the app.</summary>
public class LicensingTests
{
    [Fact]
    public async Task Only_a_good_key_with_its_name_unlocks_and_stays_unlocked()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var publicHalf = ECDsa.Create();
        // publicHalf receives only the signer's public key, so a key signed by stranger fails the
        // signature check.
        publicHalf.ImportSubjectPublicKeyInfo(signer.ExportSubjectPublicKeyInfo(), out _);
        var dir = Directory.CreateTempSubdirectory("hlm-licence-").FullName;
        var state = new LicenseState(dir, publicHalf);
        string Key(string product = "tidy-tracks", string kind = "full", string expires = "", ECDsa? by = null) =>
            Licensing.Sign(new LicensePayload { Id = "L1", Name = "Ann Lee", Product = product, Kind = kind, Expires = expires }, by ?? signer);
        async Task<string> Refusal(string key, string name = "Ann Lee") =>
            (await Assert.ThrowsAsync<ArgumentException>(() => state.ActivateAsync(key, name))).Message;

        Assert.StartsWith("That doesn't look like a Headliner license key.", await Refusal("ABCD-1234"));
        Assert.StartsWith("The key looks incomplete.", await Refusal("HLM1-abc"));
        Assert.StartsWith("That key isn't valid.", await Refusal(Key(by: stranger)));
        Assert.Equal("That key is for a different product.", await Refusal(Key(product: "other")));
        Assert.StartsWith("This trial key expired on", await Refusal(Key(kind: "promo", expires: "2020-01-01")));
        Assert.StartsWith("The name doesn't match this key.", await Refusal(Key(), "Bob"));
        Assert.False(state.IsLicensed);

        // Spaces and a newline around the key are accepted, as are extra spaces and different case
        // in the name. The status reports the name as it is written in the key.
        var status = await state.ActivateAsync(" " + Key() + "\n", "  ann   LEE ");
        Assert.True(status.Licensed && state.IsLicensed);
        Assert.Equal("Ann Lee", status.Name);
        // A new LicenseState over the same folder reads the activation back.
        Assert.True(new LicenseState(dir, publicHalf).IsLicensed);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Trial_sample_picks_evenly_and_hands_back_a_list_that_fits()
    {
        var items = Enumerable.Range(0, 10).ToList();
        // From 10 items, take 4: the expected indices 0, 2, 5, 7 match i * 10 / 4 rounded down for
        // i = 0..3. When the count already fits, the same list instance comes back.
        Assert.Equal([0, 2, 5, 7], LicenseState.TrialSample(items, 4));
        Assert.Same(items, LicenseState.TrialSample(items, 10));
    }
}
