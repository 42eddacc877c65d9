using RallaVia.Stubs;
using static RallaVia.IProgram;

namespace RallaVia.Tests;

/// <summary>
/// Schedules, media downloads and playback, through the program's own parts with the file-host
/// and renderer stand-ins. The repository and settings live under Home, which these tests point
/// at a folder of their own through XDG_DATA_HOME, so they run with the settings tests, one at a
/// time.
/// </summary>
[Collection(nameof(SettingsTests))]
public class MediaTests : IAsyncLifetime
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("media").FullName;
    readonly Files files = new();

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        files.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await files.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// The repository as App.cs joins it, on the settings stores.
    /// </summary>
    static IExpress.App Repository()
    {
        var app = new IExpress.App(IExpress.Default);
        app.Use(Config.Component.V4);
        app.Service(RallaVia.Repository.Component.V4);
        return app;
    }

    Skd.Media Media(ulong id, string content) => new()
    {
        id = id,
        name = $"m{id}",
        media_type_id = (int)Program.Media.Image,
        url = files.Put($"media/{id}.png", content).ToString(),
        file_size = (ulong)content.Length,
        md5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(content))),
    };

    [Fact]
    public async Task Fetch_KeepsAMediaFileOfItsChecksum_AndRefusesOneWhoseChecksumDiffers()
    {
        var app = Repository();
        var good = Media(31, "five");
        var bad = Media(32, "six");
        bad.md5 = new string('0', 32);
        var repo = app.Get<IRepo.Media>();

        var kept = await repo.Find(app, good).Fetch(app).WaitAsync(Bound);
        var refused = repo.Find(app, bad);
        var e = await Assert.ThrowsAnyAsync<OperationFailed>(() => refused.Fetch(app).WaitAsync(Bound));

        Assert.Equal("five", File.ReadAllText(kept.FullName));
        Assert.Equal("no more retryable", e.Detail);
        Assert.False(refused.Info.Exists);
    }
}
