/*
 * Runs the app's client code against a StubPanel on a free loopback port. One PanelFixture, and so
 * one stub, serves all tests in Jobs, while xUnit builds a fresh Jobs instance, with its own temp
 * folder name, for each test. The tests check the self-test report, the exact Turkish error texts
 * and status codes from Api and CatalogSession, and the installer executable, run both as a mono
 * process and through reflection. The stub's answers depend on the data.json found in the test
 * output folder.
 */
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
        Panel = new StubPanel(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
    }
    public static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is read back and released at once
        // for the next listener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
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
        // Run is given the mode flag, the report path and the stub's panel URL. Passing needs exit
        // code 0, the guide-decoding PASS line and a final line that is just PASS.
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
            // servers[0] comes from the stub's list and points at its own player_api.php. The stub
            // finds no account with these credentials and answers auth 0, which Api must report as
            // this message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(servers[0], new Login { User = "demo", Password = "test" }));
            Assert.Equal("Yayın kullanıcı adı veya şifresi kabul edilmedi.", error.Message);
        }
    }

    [Fact]
    public async Task PanelAndProviderErrorsAreReported()
    {
        // The stub answers any path other than /panel and /player_api.php with 404, so the server
        // list fails. The Connect calls below name their server directly and do not need the
        // panel.
        using (var api = new Api(panel.Prefix + "missing"))
        {
            var panelError = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Servers(CancellationToken.None));
            Assert.Equal("Panel yanıt vermedi (HTTP 404).", panelError.Message);
            var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(new Server { Url = panel.Prefix + "player_api.php" }, new Login { User = "eski", Password = "eski" }));
            Assert.Equal("Yayın hesabı aktif değil: Expired", expired.Message);
            // The wrong path makes the provider request return 404, which must arrive as a
            // ProviderHttpException carrying the code rather than as a message.
            var providerError = await Assert.ThrowsAsync<ProviderHttpException>(() => api.Connect(new Server { Url = panel.Prefix + "elsewhere/player_api.php" }, new Login { User = "demo", Password = "test&+/ş" }));
            Assert.Equal(404, providerError.StatusCode);
            Assert.Equal("Sunucu adresi geçersiz.", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Connect(new Server { Url = "panel.test" }, new Login()))).Message);
        }
    }

    [Fact]
    public async Task CategoryNamesAreAskedForAgainAfterAFailedRequest()
    {
        // A provider whose first category answer is a server error, as a passing outage gives.
        string prefix = "http://127.0.0.1:" + PanelFixture.FreePort() + "/";
        // Counts every request that is neither the login (no action) nor get_live_streams. The
        // first such request gets 503 with an empty body; later ones get one category.
        int categoryRequests = 0;
        using (var provider = new HttpListener())
        using (var api = new Api(panel.PanelUrl))
        using (var session = new CatalogSession(api))
        {
            provider.Prefixes.Add(prefix); provider.Start();
            // Serves until the listener is disposed at the end of the using block, when
            // GetContextAsync throws and ends this discarded task.
            _ = Task.Run(async () =>
            {
                while (provider.IsListening)
                {
                    var context = await provider.GetContextAsync();
                    string action = context.Request.QueryString["action"] ?? "";
                    string body = action == "" ? "{\"user_info\":{\"auth\":1,\"status\":\"Active\"}}" : action == "get_live_streams" ? "[{\"stream_id\":7,\"name\":\"Kanal\",\"category_id\":\"2\"}]"
                        : ++categoryRequests == 1 ? null : "[{\"category_id\":\"2\",\"category_name\":\"Spor\"}]";
                    context.Response.StatusCode = body == null ? 503 : 200;
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            await api.Connect(new Server { Url = prefix + "player_api.php" }, new Login { User = "demo", Password = "demo" });
            Assert.Equal(503, (await Assert.ThrowsAsync<ProviderHttpException>(() => session.CategoryNames("live", CancellationToken.None))).StatusCode);
            Assert.Equal("Spor", (await session.CategoryNames("live", CancellationToken.None)).Single().Name);
            // Two requests show that the failed answer was not kept: the second CategoryNames call
            // went back to the provider.
            Assert.Equal(2, categoryRequests);
        }
    }

    static int Verify(string folder)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeMo-TV-Kurulum.exe") + "\" --verify \"" + folder + "\"") { UseShellExecute = false, RedirectStandardError = true };
        // Standard error is read to the end before WaitForExit, so a child that fills the
        // redirected pipe cannot block. Only the exit code is returned.
        using (var process = Process.Start(start)) { process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode; }
    }

    [Fact]
    public void InstallerVerifyExtractsTheAppIntoAnEmptyFolderOnly()
    {
        string empty = Path.Combine(folder, "app");
        Assert.Equal(0, Verify(empty));
        Assert.True(File.Exists(Path.Combine(empty, "LanleTra.exe")));
        Assert.True(File.Exists(Path.Combine(empty, "Assets", "home_logo.png")));
        // The folder now holds the extracted files, so the same verify run must fail with exit
        // code 1.
        Assert.Equal(1, Verify(empty));
    }

    [Fact]
    public void InstallFolderAddsASubfolderToRootsAndTheDesktop()
    {
        // InstallFolder is private and static, so it is reached by reflection. Invoke wraps
        // anything it throws in TargetInvocationException, which is why the check below reads
        // InnerException.
        var method = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeMo-TV-Kurulum.exe")).GetType("Installer").GetMethod("InstallFolder", BindingFlags.NonPublic | BindingFlags.Static);
        Func<string, string> folder = value => (string)method.Invoke(null, new object[] { value });
        string root = Path.GetPathRoot(Path.GetTempPath()), desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), chosen = Path.Combine(Path.GetTempPath(), "Chosen");
        // A drive root and the desktop, even with a trailing separator, get a LanleTra subfolder;
        // another folder is only trimmed of spaces; a blank value throws with the prompt message.
        Assert.Equal(Path.Combine(root, "LanleTra"), folder(root));
        Assert.Equal(Path.Combine(desktop, "LanleTra"), folder(desktop + Path.DirectorySeparatorChar));
        Assert.Equal(chosen, folder(" " + chosen + " "));
        var error = Assert.Throws<TargetInvocationException>(() => folder("  "));
        Assert.Equal("Program klasörünü seçin.", error.InnerException.Message);
    }
}
