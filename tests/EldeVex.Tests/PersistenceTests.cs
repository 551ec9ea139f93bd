/*
 * Checks that settings, device pairing and JSON serialization hold up across a write and a read.
 * Each test writes through one object and reads through a fresh one over the same file. The file
 * sits in a temp folder for each test instance, and Dispose deletes that folder with its contents.
 */
using System.Text.Json;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;
using Xunit;

namespace EldeVex.Tests;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance for each test, so each test gets its own folder and no two
    /// tests share a settings or secrets file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("eldevex-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Settings_survive_a_reload()
    {
        var path = Path.Combine(_folder, "settings.json");
        // No save call follows the setters, so the reload below passes only if assigning the
        // properties writes the file.
        var settings = new AppSettings(path)
        {
            ApiBaseUrl = "https://api.test.example",
            ServerAddressIsCustom = true,
            Appearance = AppAppearance.Dark,
            CustomerDisplayMode = CustomerDisplayMode.Broadcast,
            AutoStart = false,
        };

        var reloaded = new AppSettings(path);

        Assert.Equal(
            (settings.ApiBaseUrl, true, AppAppearance.Dark, CustomerDisplayMode.Broadcast, false),
            (reloaded.ApiBaseUrl, reloaded.ServerAddressIsCustom, reloaded.Appearance, reloaded.CustomerDisplayMode, reloaded.AutoStart));
    }

    [Fact]
    public void Pairing_survives_a_reload_and_logout_forgets_it()
    {
        var path = Path.Combine(_folder, "secrets.json");
        // The pairing is applied through a throwaway AuthStore, so the reload can find it only
        // through the file behind SecretStore.
        new AuthStore(new SecretStore(path)).ApplyPairing(new DevicePairingSession("key-1", "dev-1", "Касса 1", "est-1", "Кафе"));

        var reloaded = new AuthStore(new SecretStore(path));
        Assert.Equal((true, "key-1", "Кафе"), (reloaded.IsPaired, reloaded.DeviceKey, reloaded.EstablishmentName));

        reloaded.Logout();
        // A third store over the same file confirms that Logout removed the pairing from disk, not
        // only from memory.
        Assert.False(new AuthStore(new SecretStore(path)).IsPaired);
    }

    [Fact]
    public void Json_context_round_trips_a_dto_with_snake_case_names()
    {
        var change = new ItemChangeDto { ChangeId = "c1", DishId = "d1", Name = "Плов", FromQty = 2, ToQty = 1, UnitPrice = 350.5m };

        var json = JsonSerializer.Serialize(change, AppJsonContext.Default.ItemChangeDto);
        var back = JsonSerializer.Deserialize(json, AppJsonContext.Default.ItemChangeDto);

        // The snake_case names come from AppJsonContext. server_item_ids must be absent while it
        // is unset, and Assert.Equal(change, back) holds only if the DTO compares by value.
        Assert.Contains("\"change_id\":\"c1\"", json);
        Assert.Contains("\"unit_price\":350.5", json);
        Assert.DoesNotContain("server_item_ids", json);
        Assert.Equal(change, back);
    }
}
