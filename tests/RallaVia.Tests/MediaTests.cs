using RallaVia.Stubs;
using RallaVia.Stubs.Cms;
using static RallaVia.IProgram;

namespace RallaVia.Tests;

/// <summary>
/// Schedules, media downloads and playback, through the program's own composition (007 App.cs)
/// with the CMS, file-host, desktop and renderer stand-ins. The repository and settings live under
/// Home, which these tests point at a folder of their own through XDG_DATA_HOME, so they run with
/// the settings tests, one at a time.
/// </summary>
[Collection(nameof(SettingsTests))]
public class MediaTests : IAsyncLifetime
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("media").FullName;
    readonly Files files = new();
    /// <summary>
    /// One renderer serves every app of the test. It records what is drawn and fails the media
    /// listed in Refused.
    /// </summary>
    readonly Renderer renderer = new();
    readonly List<IExpress.App> apps = new();

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        files.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        apps.ForEach(Composition.End);
        await files.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try { Directory.Delete(temp, true); } catch (IOException) { } // the stores may still be writing
    }

    /// <summary>
    /// The composition of 007 App.cs, with the desktop, DPAPI and renderer stand-ins; Private mode, which
    /// plays without waiting for a licence.
    /// </summary>
    IExpress.App App()
    {
        var app = new IExpress.App(IExpress.Default);
        apps.Add(app);
        app.Use(Config.Component.V4);
        app.Use(new Foundation.Component());
        app.Service<IPassedKey<MQTTPASSWORD>>(new LocalMachine.Cipher<MQTTPASSWORD>(nameof(MQTTPASSWORD)));
        app.Service<Device.IDesktop>(new Desktop());
        app.Use(new Backend.Component());
        app.Use(new Generic.Component());
        app.Use(new Media.Component());
        app.Use<Render.IControl>(renderer);
        app.Service(Repository.Component.V4);
        app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(IExpress.Private));
        return app;
    }

    /// <summary>
    /// A device as registration leaves it: the server and the device's access code.
    /// </summary>
    IExpress.App Registered(Cms cms)
    {
        var app = App();
        app.Cfg<DeviceConnection>().Save(app, new DeviceConnection(cms.Url));
        app.Cfg<IBackend4.ApiV3EdgeRegistration>().Save(app, new() { id = cms.DeviceId, access_code = cms.AccessCode });
        return app;
    }

    /// <summary>
    /// A directory-download task. Its progress is reported on devtask/{id}, as the tests below read
    /// it.
    /// </summary>
    static IBackend4.ApiV3MQTTDevTask DevTask(ulong id, Uri url) => new() { id = id, task_type_id = (int)Dispatch.Type.DirectoryDownload, url = url.ToString() };

    /// <summary>
    /// An everyday slot from yesterday on.
    /// </summary>
    static Skd.Schedule Slot(ulong prog, TimeSpan from, TimeSpan to) => new()
    {
        prog_id = prog,
        skditem_type_id = (int)Program.SkdItem.Everyday,
        start_date = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"),
        start_time = from.ToString(@"hh\:mm\:ss"),
        // An end at midnight is written 00:00, the end of the day.
        end_time = (to >= TimeSpan.FromDays(1) ? TimeSpan.Zero : to).ToString(@"hh\:mm\:ss"),
    };

    /// <summary>
    /// The start of an hour around now (cut at midnight), and of an hour three hours away.
    /// </summary>
    static (TimeSpan Now, TimeSpan Later) Hours()
    {
        var now = DateTime.Now.TimeOfDay;
        // Thirty minutes before now, but never before midnight, so a one-hour slot from this point
        // covers now. At 14:10 this gives 13:40, and the slot is 13:40–14:40.
        var at = TimeSpan.FromMinutes(Math.Max(now.TotalMinutes - 30, 0));
        // Three hours back from noon on, three hours forward before noon, so the later slot stays
        // within the day and never covers now. 13:40 gives 10:40, and 08:40 gives 11:40.
        return (at, at.TotalHours >= 12 ? at - TimeSpan.FromHours(3) : at + TimeSpan.FromHours(3));
    }

    /// <summary>
    /// A program with one image block (id × 100) whose default playlist (id × 1000) holds the media.
    /// </summary>
    static Skd.Program Prog(ulong id, params ulong[] media) => new()
    {
        id = id,
        name = $"P{id}",
        prog_type_id = (int)Program.Type.Content,
        block_list =
        [
            new()
            {
                // Block ids follow the program id: program 1 has block 100 with default playlist
                // 1000, and program 2 has block 200. Each item lasts 1, which the playlog test
                // reads as one second.
                id = id * 100,
                block_type_id = (int)Block.Type.Image,
                playlist_list = [new() { id = id * 1000, is_default = true, playitem_list = media.Select((m, i) => new Skd.Playitem { media_id = m, index = i, duration = 1 }).ToList() }],
            },
        ],
    };

    /// <summary>
    /// A media file on the file host, with its size and checksum.
    /// </summary>
    Skd.Media Media(ulong id, string content) => new()
    {
        id = id,
        name = $"m{id}",
        media_type_id = (int)Program.Media.Image,
        url = files.Put($"media/{id}.png", content).ToString(),
        file_size = (ulong)content.Length,
        md5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(content))),
    };

    static Task<T> Next<T>(IExpress app)
    {
        // Subscribe before the action that raises T, so the event is not missed. The task fails
        // after Bound at most.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        app.On<T>((_, e) => done.TrySetResult(e.Data));
        return done.Task.WaitAsync(Bound);
    }

    static void Play(IExpress app, Skd skd)
    {
        var player = app.Get<Player.IControl>();
        // Build may return null. Every schedule given here builds.
        player.Schedule(app, player.Build(app, skd)!);
    }

    [Fact]
    public async Task Fetch_DownloadsTheMedia_AndShowsTheProgramOfTheActiveSlot()
    {
        await using var cms = new Cms();
        await cms.Start();
        var app = Registered(cms);
        var (now, later) = Hours();
        // The later slot comes first in the list, so the active slot is picked by time, not by
        // position.
        var skd = new Skd
        {
            media_list = [Media(11, "one"), Media(12, "two"), Media(21, "three"), Media(22, "four")],
            prog_list = [Prog(1, 11, 12), Prog(2, 21, 22)],
            skditem_list = [Slot(2, later, later + TimeSpan.FromHours(1)), Slot(1, now, now + TimeSpan.FromHours(1))],
        };
        // The schedule itself is a file on the host, fetched through the task.
        var task = DevTask(7, files.Put("schedule.json", JSON.Into(skd)));
        var played = Next<ProgramPlayed>(app);

        app.Emit(new MQTTReceived(new() { devtask = task }));

        var p = await played;
        Assert.Equal(1ul, p.Elem.Schema.id);
        // skditem_list[1] is the slot around now.
        Assert.Equal((1ul, skd.skditem_list[1].start_time), (p.Sche.Schema.prog_id, p.Sche.Schema.start_time));
        // Medium 12 is the second item, so seeing it shows the playlist went on past the first.
        await renderer.Wait(s => s is { Kind: "item", Program: 1, Media: 12 }, Bound);
        Assert.DoesNotContain(renderer.List(), s => s.Program == 2);
        var repo = Path.Combine(app.Home(IExpress.VAR).FullName, "Media");
        Assert.Equal("one", File.ReadAllText(Path.Combine(repo, "11.png")));
        Assert.Equal("four", File.ReadAllText(Path.Combine(repo, "22.png")));
        // The task's progress reaches the bytes of all the media, then it is done.
        await cms.Next(r => r.Path.EndsWith("/devtask/7") && r.Query.Contains("downloaded_count=15&")).WaitAsync(Bound);
        await cms.Next(r => r.Path.EndsWith("/devtask/7") && r.Query.Contains("status_id=1000")).WaitAsync(Bound);
    }

    [Fact]
    public async Task Schedule_KeepsPlaying_WhenTheNextScheduleTaskFails()
    {
        await using var cms = new Cms();
        await cms.Start();
        var app = Registered(cms);
        var (now, _) = Hours();
        var skd = new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        app.Emit(new MQTTReceived(new() { devtask = DevTask(7, files.Put("schedule.json", JSON.Into(skd))) }));
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);

        // The content is not JSON, so task 8 fails.
        app.Emit(new MQTTReceived(new() { devtask = DevTask(8, files.Put("broken.json", "{oops")) }));
        await cms.Next(r => r.Path.EndsWith("/devtask/8") && r.Query.Contains("status_id=1001")).WaitAsync(Bound);
        var more = new TaskCompletionSource<Renderer.Shown>();
        // Subscribed only after the failure is reported, so the draw it catches comes after the
        // failure.
        renderer.Drawn += s => more.TrySetResult(s);

        Assert.Equal(11ul, (await more.Task.WaitAsync(Bound)).Media);
    }

    [Fact]
    public async Task OneItemPlaylist_LogsEachPlayWithItsEnd()
    {
        var app = App();
        var (now, _) = Hours();
        var skd = new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        // Counts the rows written with an end. Two of them mean the item played through twice.
        var ended = new SemaphoreSlim(0);
        app.On<PlaylogRecorded>((_, e) => { if (e.Data.Record.end_reason is not null) ended.Release(); });

        Play(app, skd);
        Assert.True(await ended.WaitAsync(Bound));
        Assert.True(await ended.WaitAsync(Bound));

        var at = DateTimeOffset.Now;
        // Rows from the hour on either side of now, for medium 11 only.
        var rows = (await app.Get<Playlog4.IControl>().Where(at.AddHours(-1), at.AddHours(1)).Record(app)).Where(r => r.media_id == 11).ToList();
        // Each play ends after its own second, not at once with the next play's row.
        Assert.All(rows.Where(r => r.end_reason is not null), r =>
            Assert.InRange(r.end_reason!.trigger_at - r.start_reason.trigger_at, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(5)));
        Assert.True(rows.Count(r => r.end_reason is not null) >= 2);
    }

    [Fact]
    public async Task Fetch_KeepsAMediaFileOfItsChecksum_AndRefusesOneWhoseChecksumDiffers()
    {
        var app = App();
        var good = Media(31, "five");
        var bad = Media(32, "six");
        bad.md5 = new string('0', 32);
        var repo = app.Get<IRepo.Media>();

        var kept = await repo.Find(app, good).Fetch(app).WaitAsync(Bound);
        var refused = repo.Find(app, bad);
        // The mismatched file is refused for good once its retries run out.
        var e = await Assert.ThrowsAnyAsync<OperationFailed>(() => refused.Fetch(app).WaitAsync(Bound));

        Assert.Equal("five", File.ReadAllText(kept.FullName));
        Assert.Equal("no more retryable", e.Detail);
        // Nothing of the refused download is left in the repository.
        Assert.False(refused.Info.Exists);
    }

    [Fact]
    public async Task Schedule_WithNoActiveSlot_ShowsNothing()
    {
        var app = App();
        var (now, later) = Hours();
        var skd = new Skd
        {
            media_list = [Media(11, "one")],
            prog_list = [Prog(1, 11)],
            skditem_list = [Slot(1, later, later + TimeSpan.FromHours(1)), Slot(1, now, now + TimeSpan.FromHours(1))],
        };
        // A slot without a start time is never active, and does not keep the others from building.
        skd.skditem_list[1].start_time = null;
        var pending = Next<ProgramPending>(app);

        Play(app, skd);

        // A positive wait shorter than a day: the later slot is still ahead.
        Assert.InRange((await pending).Wait, TimeSpan.FromTicks(1), TimeSpan.FromDays(1));
        // Gives any wrong draw the time to show.
        await Task.Delay(200);
        Assert.Empty(renderer.List());
    }

    [Fact]
    public async Task Schedule_WhoseSlotsLackAStartTimeOrDate_BuildsAndWaitsForTheNextDay()
    {
        var app = App();
        var (now, _) = Hours();
        Skd.Schedule[] slots = [Slot(1, now, now + TimeSpan.FromHours(1)), Slot(1, now, now + TimeSpan.FromHours(1))];
        slots[0].start_time = null;
        slots[1].start_date = null;
        var pending = Next<ProgramPending>(app);

        Play(app, new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [.. slots] });

        // Neither slot ever starts, so the schedule is looked at again at midnight, and nothing plays.
        Assert.InRange((await pending).Wait, TimeSpan.FromTicks(1), TimeSpan.FromDays(1));
        Assert.Empty(renderer.List());
    }

    [Fact]
    public async Task LicenseRequired_BeforeTheScheduleBegins_HoldsPlaybackUntilBack()
    {
        var app = App();
        var (now, _) = Hours();
        var skd = new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        var playing = Next<ProgramPlaying>(app);
        // Raised before the schedule, so playback is held from its start.
        app.Emit(new LicenseRequired());

        Play(app, skd);

        // The program is still announced as playing, but nothing is drawn.
        await playing;
        await Task.Delay(200);
        Assert.Empty(renderer.List());
        // Back releases the hold, and the held program is drawn.
        app.Get<Program.IControl>().Back(app);
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);
    }

    [Fact]
    public async Task ProgramCleaned_WhilePlaybackIsLocked_LeavesNothingForBackToResume()
    {
        var app = App();
        var (now, _) = Hours();
        Play(app, new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);
        var control = app.Get<Program.IControl>();
        var stopped = Next<ProgramStopped>(app);
        control.Lock(app, "user stopped");
        await stopped;

        // The schedule is cleaned while playback is locked.
        app.Emit(new ProgramCleaned());
        // Subscribed before Back, so any restart would be seen.
        var playing = Next<ProgramPlaying>(app);
        control.Back(app);

        // The cleaned schedule stays dropped: nothing starts playing again.
        await Assert.ThrowsAsync<TimeoutException>(() => playing.WaitAsync(TimeSpan.FromMilliseconds(500)));
        Assert.Null(control.Schedule);
    }

    [Fact]
    public async Task ClearSchedule_StopsPlayback_AndLeavesNothingPlaying()
    {
        var app = App();
        var (now, _) = Hours();
        Play(app, new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);
        var stopped = Next<ProgramStopped>(app);

        // The clear-schedule command arrives as an MQTT command, not as a task.
        app.Emit(new MQTTReceived(new() { dev_command_list = [new() { name = IBackend4.ApiV3MQTTDevCommand.ClearSchedule }] }));

        await stopped;
        Assert.Null(app.Get<Program.IControl>().Playing);
    }

    [Fact]
    public async Task Medium_TheRendererRefuses_IsLoggedAsEndedByException()
    {
        var app = App();
        var (now, _) = Hours();
        ulong[] refused = [21, 22, 23];
        renderer.Refused.UnionWith(refused);
        var plays = 0;
        // Counts only the plays of refused media.
        app.On<MediaPlayed>((_, e) => { if (refused.Contains(e.Data.Item.Media.Schema.id)) Interlocked.Increment(ref plays); });
        var media = new ulong[] { 11, 12, 13, 14 }.Concat(refused).Select(m => Media(m, $"m{m}")).ToList();

        // Media events are logged in the order raised, so once the last medium's row is written, so are theirs.
        var last = new TaskCompletionSource();
        app.On<PlaylogRecorded>((_, e) => { if (e.Data.Record.media_id == 14) last.TrySetResult(); });

        // Each refused medium ends at once, between two that draw.
        Play(app, new Skd { media_list = media, prog_list = [Prog(1, 11, 21, 12, 22, 13, 23, 14)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        await last.Task.WaitAsync(Bound);

        // Every play of them has its row, ended by exception.
        var rows = (await app.Get<Playlog4.IControl>().Where(DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1)).Record(app)).Where(r => refused.Contains(r.media_id ?? 0)).ToList();
        // Every play of a refused medium got its row, and nothing more.
        Assert.Equal(refused.Length, plays);
        Assert.Equal(plays, rows.Count);
        Assert.All(rows, r => Assert.Equal(Playlog.Reason.ByException, r.end_reason?.trigger_by));
    }

    [Fact]
    public async Task Click_PlaysAnotherPlaylist_AndAMissingPlaylistFailsWith404()
    {
        var app = App();
        var (now, _) = Hours();
        // index comes from the block id, so the two interactions differ.
        static Skd.Interaction Click(ulong block, ulong list) => new()
        {
            index = (int)block,
            when = new() { type = Interaction.Type.Block, block_id = block },
            on = new() { evt = Interaction.Type.BlockClicked },
            then = new() { type = Interaction.Type.Block, block_id = block },
            todo = new() { action = Interaction.Type.PlayPlaylist, playlist_id = list },
        };
        var prog = Prog(1, 11);
        // A second playlist on block 100, with a 60-second item, so it is still showing when the
        // test looks.
        prog.block_list[0].playlist_list.Add(new() { id = 2000, name = "other", playitem_list = [new() { media_id = 12, duration = 60 }] });
        // Program 2's block, id 200, is added to program 1.
        prog.block_list.Add(Prog(2, 11).block_list[0]);
        // Block 100 points at a playlist that exists. Block 200 points at 999, which does not.
        prog.interact_list = [Click(100, 2000), Click(200, 999)];
        var skd = new Skd { media_list = [Media(11, "one"), Media(12, "two")], prog_list = [prog], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        var played = Next<ProgramPlayed>(app);
        Play(app, skd);
        var elem = (await played).Elem;
        await renderer.Wait(s => s is { Kind: "item", Block: 100, Media: 11 }, Bound);

        elem.Block(100)!.Click(app);

        await renderer.Wait(s => s is { Kind: "item", Block: 100, Media: 12 }, Bound);
        var missing = elem.Block(200)!.When.Single();
        // Execute is run directly, so the test gets the error it raises.
        var e = await Assert.ThrowsAsync<NotFound>(() => missing.Execute!(app, new(new("click", missing), [])).WaitAsync(Bound));
        Assert.Equal(404, e.Status);
        // Instance names the block and the playlist that were missing.
        Assert.Equal("/blocks/200/playlists/999", e.Instance);
    }

    [Fact]
    public async Task Click_ShowsAValue_AndSpeaks_WhenTheInteractionAlsoGoesBackToTheDefaultPlaylist()
    {
        var app = App();
        var (now, _) = Hours();
        static Skd.Interaction Click(ulong block, string action, string? content = null) => new()
        {
            index = (int)block,
            when = new() { type = Interaction.Type.Block, block_id = block },
            on = new() { evt = Interaction.Type.BlockClicked },
            then = new() { type = Interaction.Type.Block, block_id = block },
            todo = new() { action = action, args = new() { content = content, on_finished = Interaction.Type.PlayDefaultPlaylist } },
        };
        var prog = Prog(1, 11);
        prog.block_list.Add(Prog(2, 11).block_list[0]);
        // Block 200 becomes a speech block, with hello as the text to speak.
        prog.block_list[1].argument = new() { block_type = Block.Key.Speech, content_list = [new() { is_tts_play = true, speech_format = "hello", speech_format_variable_list = [] }] };
        prog.interact_list = [Click(100, Interaction.Type.ShowValue, "42"), Click(200, Interaction.Type.SpeakContents)];
        var played = Next<ProgramPlayed>(app);
        Play(app, new Skd { media_list = [Media(11, "one")], prog_list = [prog], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        var elem = (await played).Elem;
        // The renderer hands each interaction the callbacks that show its value and say its speech.
        var shown = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        var said = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the clicks, so the value and the speech reach these callbacks.
        elem.Block(100)!.When.Single().ValueChanged(v => shown.TrySetResult(v));
        elem.Block(200)!.When.Single().MultiContent((_, c) => { said.TrySetResult(c.Speech); return Task.CompletedTask; });

        elem.Block(100)!.Click(app);
        elem.Block(200)!.Click(app);

        Assert.Equal("42", await shown.Task.WaitAsync(Bound));
        Assert.Equal("hello", await said.Task.WaitAsync(Bound));
    }

    [Fact]
    public async Task Click_PlaysAnotherPlaylist_ThenTheDefaultOne_WhenTheInteractionGoesBackToIt()
    {
        var app = App();
        var (now, _) = Hours();
        var prog = Prog(1, 11);
        // The other playlist's item lasts 1, so its pass ends soon and the default playlist
        // follows.
        prog.block_list[0].playlist_list.Add(new() { id = 2000, name = "other", playitem_list = [new() { media_id = 12, duration = 1 }] });
        prog.interact_list =
        [
            new()
            {
                when = new() { type = Interaction.Type.Block, block_id = 100 },
                on = new() { evt = Interaction.Type.BlockClicked },
                then = new() { type = Interaction.Type.Block, block_id = 100 },
                todo = new() { action = Interaction.Type.PlayPlaylist, playlist_id = 2000, args = new() { on_finished = Interaction.Type.PlayDefaultPlaylist } },
            },
        ];
        var played = Next<ProgramPlayed>(app);
        Play(app, new Skd { media_list = [Media(11, "one"), Media(12, "two")], prog_list = [prog], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        var block = (await played).Elem.Block(100)!;
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);

        block.Click(app);

        // The playlist asked for plays its pass first; the default one follows.
        await renderer.Wait(s => s is { Kind: "item", Media: 12 }, Bound);
        var back = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed after medium 12 was drawn, so a draw of 11 means the default playlist is
        // back.
        renderer.Drawn += s => { if (s.Media == 11) back.TrySetResult(); };
        await back.Task.WaitAsync(Bound);
    }

    [Fact]
    public async Task RenderDisabled_SchedulesTheBackgroundProgram_WhichRefusesProgramTasks_UntilRenderEnabled()
    {
        await using var cms = new Cms();
        await cms.Start();
        var app = Registered(cms);
        var scheduled = Next<ProgramScheduled>(app);

        // With rendering off, a background program is scheduled.
        app.Emit(new RenderDisabled(null));

        // The background program is exclusive.
        Assert.True((await scheduled).Source.Exclusive);
        // An empty schedule task meets the background program and is refused. The refusal names
        // it.
        app.Emit(new MQTTReceived(new() { devtask = DevTask(8, files.Put("schedule.json", JSON.Into(new Skd()))) }));
        await cms.Next(r => r.Path.EndsWith("/devtask/8") && r.Query.Contains("status_id=1001") && r.Query.Contains("background")).WaitAsync(Bound);
        var cleaned = Next<ProgramCleaned>(app);
        app.Emit(new RenderEnabled());
        await cleaned;
        // Once rendering is back on, the background program is cleaned and no schedule remains.
        Assert.Null(app.Get<Player.IControl>().Skd);
    }

    [Fact]
    public async Task ScheduleRoute_AnswersTheSavedSchedule_Or404()
    {
        var app = App();
        using var http = await Composition.Web(app, Bound);

        // Nothing has been saved yet, so the route answers 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(Player.IControl.ProgramSchedule)).StatusCode);
        app.Cfg<Skd>().Save(app, new Skd { prog_list = [Prog(5)] });
        var got = JSON.Into<Skd>(await http.GetStringAsync(Player.IControl.ProgramSchedule));

        Assert.Equal(5ul, got!.prog_list.Single().id);
    }

    [Fact]
    public async Task MinimizeRoute_PausesWhatPlays()
    {
        var app = App();
        using var http = await Composition.Web(app, Bound);
        var (now, _) = Hours();
        Play(app, new Skd { media_list = [Media(11, "one")], prog_list = [Prog(1, 11)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] });
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);
        var minimizing = Next<ProgramMinimizing>(app);

        var res = await http.PostAsync(Player.IControl.ProgramMinimize, null);

        Assert.Equal(System.Net.HttpStatusCode.OK, res.StatusCode);
        // 60 seconds when the POST asks for no duration.
        Assert.Equal(TimeSpan.FromSeconds(60), (await minimizing).Duration);
    }

    [Fact]
    public async Task OTA_FetchesThePatchScriptOfATask_AndDownloadsItsPackage_AndAMissingOneFailsWith404()
    {
        var app = App();
        var zip = files.Put("ota/player.zip", "package");
        // In a $$ raw string, {{zip}} is the interpolation and single braces stay JSON. file_size
        // 7 is the length of "package".
        var script = files.Put("ota/patch.json", $$"""{"ota_list": [{"package_name": "player", "version_code": 2, "url": "{{zip}}", "file_size": 7}]}""");
        var ota = app.Get<IRepo.OTA>();

        var patch = await ota.Fetch(app, DevTask(9, script)).WaitAsync(Bound);
        var file = await ota.Find(app, patch.OtaList.Single()).Fetch(app).WaitAsync(Bound);

        Assert.Equal(("player", 2u), (patch.OtaList[0].PackageName, patch.OtaList[0].VersionCode));
        // Saved under the OTA home by its package name.
        Assert.Equal(Path.Combine(app.Home(IExpress.OTA).FullName, "player.zip"), file.FullName);
        Assert.Equal("package", File.ReadAllText(file.FullName));
        var missing = ota.Find(app, new Uri(files.Url, "ota/missing.zip").ToString());
        // The host's 404 is kept as the status of the failure, and no file is left.
        Assert.Equal(404, (await Assert.ThrowsAsync<OperationFailed>(() => missing.Fetch(app).WaitAsync(Bound))).Status);
        Assert.False(missing.Info.Exists);
    }

    [Fact]
    public async Task Playlist_WhoseItemsAllFailToShow_WaitsToRecover()
    {
        var app = App();
        var (now, _) = Hours();
        var skd = new Skd { media_list = [Media(11, "one"), Media(12, "two")], prog_list = [Prog(1, 11, 12)], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        // Web pages: a failed one is tried again after a while.
        skd.media_list.ForEach(m => m.media_type_id = (int)Program.Media.Html);
        // Medium 12 fails from the start, while 11 still draws.
        renderer.Refused.Add(12);
        var recovering = Next<BlockRecovering>(app);
        var skipped = 0;
        app.On<MediaRecovering>((_, e) => Interlocked.Increment(ref skipped));

        Play(app, skd);
        await renderer.Wait(s => s is { Kind: "item", Media: 11 }, Bound);
        // The first fails too while the second waits for its retry: the pass ends, the block waits.
        lock (renderer.Refused)
            renderer.Refused.Add(11);

        Assert.Equal(100ul, (await recovering).Block.Schema.id);
        // Each item not yet playable is passed over once, not again and again.
        Assert.InRange(skipped, 1, 2);
    }

    [Fact]
    public async Task Playlist_WhoseLastItemWaitsToRecover_TakesABookedSwitchAfterThePass()
    {
        var app = App();
        var (now, _) = Hours();
        var prog = Prog(1, 11, 12);
        // Playlist 2000 holds medium 13 for 60 seconds and is the target of the booked switch.
        prog.block_list[0].playlist_list.Add(new() { id = 2000, name = "other", playitem_list = [new() { media_id = 13, duration = 60 }] });
        var skd = new Skd { media_list = [Media(11, "one"), Media(12, "two"), Media(13, "three")], prog_list = [prog], skditem_list = [Slot(1, now, now + TimeSpan.FromHours(1))] };
        // The last item, a web page, fails and waits five seconds for its retry.
        skd.media_list[1].media_type_id = (int)Program.Media.Html;
        renderer.Refused.Add(12);
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Corrupted marks the failed show of medium 12.
        app.On<MediaEnded>((_, e) => { if (e.Data is { Corrupted: true, Item.Media.Schema.id: 12 }) failed.TrySetResult(); });
        var played = Next<ProgramPlayed>(app);
        Play(app, skd);
        var block = (await played).Elem.Block(100)!;
        await failed.Task.WaitAsync(Bound);
        var again = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed after the failure, so a draw of 11 marks the start of the next pass.
        renderer.Drawn += s => { if (s.Media == 11) again.TrySetResult(); };
        await again.Task.WaitAsync(Bound);

        // Books the switch to playlist 2000 while the last item waits for its retry. The wait for
        // medium 13 is bounded at three seconds, less than the five-second retry, so the switch
        // cannot wait for the retry.
        block.Next(app, (null!, 2000));

        // The pass ends after the first item's second, with the last item passed over, and the switch follows.
        await renderer.Wait(s => s is { Kind: "item", Media: 13 }, TimeSpan.FromSeconds(3));
    }
}
