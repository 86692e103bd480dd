using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LanleTra;
using LanleTra.Stubs;
using Xunit;

public sealed class PanelFixture : IDisposable
{
    public readonly StubPanel Panel;
    public PanelFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Panel = new StubPanel(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
    }
    public void Dispose() { Panel.Dispose(); }
}

public class Jobs : IClassFixture<PanelFixture>, IDisposable
{
    readonly StubPanel panel;
    readonly string folder = Path.Combine(Path.GetTempPath(), "lanletra-" + Guid.NewGuid().ToString("N"));
    public Jobs(PanelFixture fixture) { panel = fixture.Panel; }
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SelfTestPassesAgainstTheStubPanel()
    {
        Directory.CreateDirectory(folder);
        string report = Path.Combine(folder, "self-test.txt");
        Assert.Equal(0, LanleTra.Tests.Run(new[] { "--self-test", report, panel.PanelUrl }));
        var lines = File.ReadAllLines(report);
        Assert.Contains("PASS Program guide decoded", lines);
        Assert.Equal("PASS", lines.Last());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using (var api = new Api(panel.PanelUrl))
        {
            var servers = await api.Servers(CancellationToken.None);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(servers[0], new Login { User = "demo", Password = "test" }));
            Assert.Equal("Yayın kullanıcı adı veya şifresi kabul edilmedi.", error.Message);
        }
    }

    [Fact]
    public async Task PanelAndProviderErrorsAreReported()
    {
        using (var api = new Api(panel.Prefix + "missing"))
        {
            var panelError = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Servers(CancellationToken.None));
            Assert.Equal("Panel yanıt vermedi (HTTP 404).", panelError.Message);
            var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(new Server { Url = panel.Prefix + "player_api.php" }, new Login { User = "eski", Password = "eski" }));
            Assert.Equal("Yayın hesabı aktif değil: Expired", expired.Message);
            var providerError = await Assert.ThrowsAsync<ProviderHttpException>(() => api.Connect(new Server { Url = panel.Prefix + "elsewhere/player_api.php" }, new Login { User = "demo", Password = "test&+/ş" }));
            Assert.Equal(404, providerError.StatusCode);
            Assert.Equal("Sunucu adresi geçersiz.", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(new Server { Url = "panel.test" }, new Login()))).Message);
        }
    }

    static int Verify(string folder)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeMo-TV-Kurulum.exe") + "\" --verify \"" + folder + "\"") { UseShellExecute = false, RedirectStandardError = true };
        using (var process = Process.Start(start)) { process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode; }
    }

    [Fact]
    public void InstallerVerifyExtractsTheAppIntoAnEmptyFolderOnly()
    {
        string empty = Path.Combine(folder, "app");
        Assert.Equal(0, Verify(empty));
        Assert.True(File.Exists(Path.Combine(empty, "LanleTra.exe")));
        Assert.True(File.Exists(Path.Combine(empty, "Assets", "home_logo.png")));
        Assert.Equal(1, Verify(empty));
    }

    [Fact]
    public void InstallFolderAddsASubfolderToRootsAndTheDesktop()
    {
        var method = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeMo-TV-Kurulum.exe")).GetType("Installer").GetMethod("InstallFolder", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, string> folder = value => (string)method.Invoke(null, new object[] { value });
        string root = Path.GetPathRoot(Path.GetTempPath()), desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), chosen = Path.Combine(Path.GetTempPath(), "Chosen");
        Assert.Equal(Path.Combine(root, "LanleTra"), folder(root));
        Assert.Equal(Path.Combine(desktop, "LanleTra"), folder(desktop + Path.DirectorySeparatorChar));
        Assert.Equal(chosen, folder(" " + chosen + " "));
        var error = Assert.Throws<TargetInvocationException>(() => folder("  "));
        Assert.Equal("Program klasörünü seçin.", error.InnerException.Message);
    }
}
