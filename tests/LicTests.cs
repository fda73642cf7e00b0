/*
 * Runs xUnit tests of the licensing code against a local licence service process started once for
 * the whole class. The tests drive the program's command-line entry point, the licence dialog and
 * the licensing helpers directly, and compare the refusal and error texts they produce. Tests that
 * need another service address rewrite the settings file for their duration. The forged-data test
 * writes registry values and deletes them afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Starts the licence-service stand-in (stubs/licence_service.py) on the port
// that drasalia.ini in the tests' folder names, unless one already listens there.
public class StandIn : IDisposable {
    /// <summary>
    /// The process launched for the class; Dispose kills it if it is still running.
    /// </summary>
    readonly Process server;

    public StandIn() {
        // The port is taken from the configured service URL, so the script listens where the
        // licensing code will connect.
        int port = new Uri(Lic.Url("trial")).Port;
        server = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(Program.Home, "licence_service.py") + "\" " + port) { UseShellExecute = false });
        // Polls up to 100 times, 100 ms apart (about 10 seconds); the first successful connect
        // means the service is ready. If it never answers, the constructor still returns and the
        // tests fail on their own.
        for (int i = 0; i < 100; i++) {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose() {
        if (!server.HasExited) server.Kill();
    }
}

public class LicTests : IClassFixture<StandIn> {
    const string Code = "ABCDE-12345-FGHIJ";
    const string TrialRefused = "The trial could not be started: this licence service grants no trials.";
    const string CodeRefused = "The unlock code was not accepted by this licence service.";

    /// <summary>
    /// Calls the program's Main through reflection with the given arguments; the cast requires Main
    /// to return an int exit code.
    /// </summary>
    static int Run(params string[] args) {
        return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    /// <summary>
    /// Reads a private instance field of the dialog by name, so renaming a control field breaks
    /// these tests.
    /// </summary>
    static T Field<T>(Form form, string name) {
        return (T)typeof(LicenseForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static void WithService(string service, Action test) {
        string ini = Path.Combine(Program.Home, "drasalia.ini");
        string saved = File.ReadAllText(ini);
        File.WriteAllText(ini, "Service=" + service + "\n");
        // The whole settings file becomes a single Service line, and the saved text is written
        // back even if the test throws.
        try { test(); } finally { File.WriteAllText(ini, saved); }
    }

    [Fact]
    public void StatusPrintsTheTrialSummaryAndExitsZero() {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        // Console output is restored in finally, so later tests do not write into this buffer.
        try { Assert.Equal(0, Run("status")); } finally { Console.SetOut(console); }
        Assert.Contains("The drasaLia trial starts the first time", printed.ToString());
    }

    [Fact]
    public void ActivateShowsTheServicesRefusal() {
        Assert.Equal(1, Run("activate", "--code", Code, "--quiet"));
        Assert.Equal(CodeRefused, Lic.Activate(Code));
    }

    [Fact]
    public void ReleaseSaysThatNothingIsRegistered() {
        Assert.Equal(1, Run("release", "--quiet"));
        Assert.Equal("drasaLia is not registered on this computer.", Lic.Release());
    }

    [Fact]
    public void LicenceDialogAsksForATrialAndRegistersACode() {
        using (LicenseForm form = new LicenseForm()) {
            form.Show();
            Label status = Field<Label>(form, "status");
            // Showing the form requests a trial, whose refusal lands in the status label; with
            // nothing registered the release button stays hidden.
            Assert.Equal(TrialRefused, status.Text);
            Assert.False(Field<Button>(form, "release").Visible);

            Field<TextBox>(form, "code").Text = Code;
            Field<Button>(form, "act").PerformClick();
            Assert.Equal(CodeRefused, status.Text);
        }
    }

    [Fact]
    public void ActivateAsksForACodeAndSaysWhenTheServiceIsUnreachable() {
        // A code of the wrong shape is rejected locally before any request; nothing listens on
        // port 1, so the next call reports the service as unreachable.
        Assert.Equal("Please enter the unlock code from your drasaLia purchase email.", Lic.Activate(" abcd 1234 "));
        WithService("http://127.0.0.1:1/webhook", () =>
            Assert.Contains("could not reach the pelvoDex USA activation service", Lic.Activate(Code)));
    }

    [Fact]
    public void ForgedActivationAndTrialAreIgnored() {
        // Product and machine match this computer, so only the invalid signatures can cause the
        // rejection.
        string bound = "\"product\":\"" + Lic.Product + "\",\"machine\":\"" + Lic.MachineId() + "\"";
        string badSignature = Convert.ToBase64String(new byte[64]);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Lic.RegKey)) {
            k.SetValue("Activation", "{" + bound + ",\"kind\":\"activation\",\"major\":1}");
            k.SetValue("Signature", badSignature);
            k.SetValue("Trial", "{" + bound + ",\"kind\":\"trial\",\"ends\":\"2099-01-01T00:00:00Z\"}");
            k.SetValue("TrialSignature", badSignature);
        }
        try {
            Assert.False(Lic.IsRegistered());
            // -1 signals that no valid trial was found.
            Assert.Equal(-1, Lic.TrialDaysLeft());
        } finally {
            // Values are deleted with throwOnMissingValue false, so a value that is already absent
            // does not throw.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Lic.RegKey, true))
                foreach (string name in new[] { "Activation", "Signature", "Trial", "TrialSignature" })
                    k.DeleteValue(name, false);
        }
    }

    [Fact]
    public void FieldReadsEscapedStringsOnly() {
        string json = "{\"a\":\"say \\\"hi\\\"\\n\\u0041\",\"n\":5}";
        Assert.Equal("say \"hi\"\nA", Lic.Field(json, "a"));
        Assert.Equal("", Lic.Field(json, "n"));
        Assert.Equal("", Lic.Field(json, "missing"));
    }

    [Fact]
    public void UrlTakesTheServiceFromTheSetting() {
        // With a base ending in a slash, "release" becomes .../hook/addon-release with no doubled
        // slash.
        WithService("http://127.0.0.1:1/hook/", () =>
            Assert.Equal("http://127.0.0.1:1/hook/addon-release", Lic.Url("release")));
    }
}
