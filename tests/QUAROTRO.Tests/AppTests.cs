using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QUAROTRO.App;
using QUAROTRO.App.Controls;
using QUAROTRO.App.ViewModels;
using QUAROTRO.App.Views;
using QUAROTRO.Core.Ai;
using QUAROTRO.Core.Config;

[assembly: AvaloniaTestApplication(typeof(QUAROTRO.Tests.HeadlessApp))]

namespace QUAROTRO.Tests;

/// <summary>
/// The assembly attribute above names this class, so every AvaloniaFact runs the real App on the
/// headless platform.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The app's jobs through its window and view model, on the samples and the model stand-in.</summary>
public class AppTests
{
    static AppTests()
    {
        // Settings and pseudonym maps go to a folder of the tests, never the user's own; like a new
        // account's data folder, it does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Directory.CreateTempSubdirectory("quarotro-home-").FullName, "share"));
    }

    /// <summary>
    /// These settings are not loaded from disk. Backend and endpoint are set before construction,
    /// so the constructor selects Ollama without running the provider change hook.
    /// </summary>
    private static MainViewModel OllamaAt(string endpoint)
    {
        var settings = new QuarotroSettings { Backend = "ollama" };
        settings.SetBaseUrl("ollama", endpoint);
        return new MainViewModel(settings);
    }

    private static async Task<MainViewModel> OpenAsync(string sample, string endpoint)
    {
        var vm = OllamaAt(endpoint);
        vm.GdatPath = Samples.Build(sample);
        await vm.OpenCommand.ExecuteAsync(null);
        return vm;
    }

    [AvaloniaFact]
    public void TheWindowOpensWithTheSavedSettings()
    {
        // Settings are saved first, then a new window is opened. The assertions show that the
        // window's view model took its path and provider from that file.
        new QuarotroSettings { GdatPath = "/data/family.db", Backend = "ollama" }.Save();
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, QuarotroSettings.SettingsPath);

        var window = new MainWindow();
        window.Show();

        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.Equal("/data/family.db", vm.GdatPath);
        Assert.Equal("ollama", vm.SelectedProvider.Key);
        Assert.True(vm.NeedsEndpoint);
        Assert.Equal("no database", vm.ModeBadgeText);
        Assert.Contains("Settings loaded", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task OpeningEitherSampleFillsTheModelsFromTheProvider()
    {
        using var server = StandIn.Start();
        var vm = await OpenAsync("gdat", server.BaseUrl.ToString());

        // The status line reads the store kind and profile count from the opened sample.
        Assert.Contains("(GDAT v3): 2 profiles", vm.StatusText);
        Assert.Equal("names as tokens", vm.ModeBadgeText);
        Assert.Equal(["standin-llama:8b", "standin-mini:1b"], vm.Models);
        Assert.Equal("standin-llama:8b", vm.SelectedModel);
        Assert.True(vm.IsReady);

        // Opening a second sample disposes the first session and ends ready again with a new chat.
        vm.GdatPath = Samples.Build("gather");
        await vm.OpenCommand.ExecuteAsync(null);
        Assert.Contains("(AlnoTro gather): 5 profiles", vm.StatusText);
        Assert.True(vm.IsReady);
    }

    [AvaloniaFact]
    public async Task SendShowsToolsAndAnAnswerWithRealNamesAndWhatWentOut()
    {
        using var server = StandIn.Start();
        var vm = await OpenAsync("gdat", server.BaseUrl.ToString());
        var window = new MainWindow { DataContext = vm };
        window.Show();

        vm.InputText = "How many matches per kit? list_profiles";
        await vm.SendCommand.ExecuteAsync(null);
        // Outbound payloads arrive through Dispatcher posts, so pending jobs are run before
        // counting them.
        Dispatcher.UIThread.RunJobs();

        // The expected order is the question, the tool call, its result, and then the answer.
        Assert.Equal(["user", "tool", "tool", "assistant"], vm.Messages.Select(m => m.Role));
        Assert.Contains("Helga Marsh", vm.Messages[^1].Text);
        Assert.Contains(vm.Messages[^1].Segments!, s => s.Token is not null && s.Text == "Helga Marsh");
        // Two requests went out, and index 0 is the newest. No request carried the surname shown
        // in the answer.
        Assert.Equal(2, vm.OutboundPayloads.Count);
        Assert.Contains("list_profiles", vm.OutboundPayloads[0]);
        Assert.DoesNotContain("Marsh", string.Concat(vm.OutboundPayloads));
        Assert.StartsWith("Answered (end_turn", vm.StatusText);

        // The last rendered SegmentText must show the revealed name as a semibold run.
        var shown = window.GetVisualDescendants().OfType<SegmentText>().Last();
        Assert.Contains(shown.Inlines!.OfType<Run>(), r => r.Text == "Helga Marsh" && r.FontWeight == FontWeight.SemiBold);
    }

    [AvaloniaFact]
    public async Task RevealTurnsATokenIntoItsRealValue()
    {
        using var server = StandIn.Start();
        var vm = await OpenAsync("gdat", server.BaseUrl.ToString());
        vm.InputText = "list_profiles";
        await vm.SendCommand.ExecuteAsync(null);

        // After a send, a known token reveals its real name; an unknown one gives the fixed
        // message.
        vm.TokenQuery = "[P2]";
        vm.RevealCommand.Execute(null);
        Assert.Equal("Owen Marsh", vm.RevealedValue);
        vm.TokenQuery = "[M404]";
        vm.RevealCommand.Execute(null);
        Assert.Equal("[M404] is not a token of this database.", vm.RevealedValue);
    }

    [AvaloniaFact]
    public async Task RealNamesAreRefusedForAnyEndpointNotOnThisComputer()
    {
        using var server = StandIn.Start();
        // Anthropic needs a key rather than an endpoint, so it can never count as local and the
        // request is refused.
        var vm = new MainViewModel(new QuarotroSettings()) { SelectedProvider = AiProviders.Get("anthropic")! };
        vm.UseRealNames = true;
        Assert.False(vm.UseRealNames);
        Assert.Contains("Real names refused", vm.StatusText);

        vm.SelectedProvider = AiProviders.Get("ollama")!;
        vm.EndpointUrl = "https://ollama.example.net";
        vm.UseRealNames = true;
        Assert.False(vm.UseRealNames);

        vm.EndpointUrl = server.BaseUrl.ToString();
        vm.UseRealNames = true;
        Assert.True(vm.UseRealNames);
        Assert.Contains(server.BaseUrl.ToString(), QuarotroSettings.Load().RealNamesApprovedEndpoints);
        vm.GdatPath = Samples.Build("gdat");
        await vm.OpenCommand.ExecuteAsync(null);
        Assert.Equal("real names", vm.ModeBadgeText);

        // Switching provider re-opens the database under the new provider's policy.
        vm.SelectedProvider = AiProviders.Get("anthropic")!;
        // The provider change hook starts Open without awaiting it, so the test awaits the
        // command's running task.
        await vm.OpenCommand.ExecutionTask!;
        Assert.Equal("names as tokens", vm.ModeBadgeText);
        // The approval for the Ollama endpoint is still stored, so switching back restores real
        // names.
        vm.SelectedProvider = AiProviders.Get("ollama")!;
        await vm.OpenCommand.ExecutionTask!;
        Assert.Equal("real names", vm.ModeBadgeText);
    }

    [AvaloniaFact]
    public async Task MistakesEndInTheStatusLine()
    {
        // A port is reserved and then released, so connections to it are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var vm = OllamaAt($"http://127.0.0.1:{closedPort}");
        vm.GdatPath = "/no/such/file.db";
        await vm.OpenCommand.ExecuteAsync(null);
        Assert.StartsWith("Could not open /no/such/file.db", vm.StatusText);

        vm.GdatPath = Samples.Build("gdat");
        await vm.OpenCommand.ExecuteAsync(null);
        // The database opens, but listing models fails. The failure goes to the status line, and
        // no chat means not ready.
        Assert.Contains("Ollama did not answer", vm.StatusText);
        Assert.False(vm.IsReady);

        // InputText is empty here, and the empty-text check comes before the readiness check.
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Type a question first.", vm.StatusText);

        // This is checked only when no key is in the environment; the settings built by OllamaAt
        // store none either.
        if (Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") is null)
        {
            vm.SelectedProvider = AiProviders.Get("anthropic")!;
            await vm.OpenCommand.ExecutionTask!;
            Assert.Contains("No Anthropic API key", vm.StatusText);
        }
    }

    [AvaloniaFact]
    public void SegmentTextShowsPlainTextThenNamesSetApart()
    {
        // PlainText is shown as plain Text until Segments are set; after that, the segments
        // replace it with runs, and the token segment is semibold.
        var text = new SegmentText { PlainText = "Ask [M1] now" };
        Assert.Equal("Ask [M1] now", text.Text);

        text.Segments = [new("Ask ", null), new("Helga Marsh", "M1"), new(" now", null)];

        var runs = text.Inlines!.OfType<Run>().ToList();
        Assert.Equal(["Ask ", "Helga Marsh", " now"], runs.Select(r => r.Text));
        Assert.Equal(FontWeight.SemiBold, runs[1].FontWeight);
        Assert.NotEqual(FontWeight.SemiBold, runs[0].FontWeight);
    }
}
