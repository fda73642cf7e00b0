/*
 * Runs the licence tool either as a command-line helper or as a dialog. Main treats the first
 * argument as a command: status, activate and release call into Lic and turn its result into an
 * exit code, while any other word, or no argument at all, opens LicenseForm. Look holds shared
 * colours and small helpers that build the header, set the window icon and open links or help. The
 * form rebuilds its visible state from Lic after each registration or release, and may request a
 * trial from the service while it is being built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

static class Program {
    /// <summary>
    /// Folder of the running executable; images, the help page and the ini file are all looked up
    /// here.
    /// </summary>
    public static string Home { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// Returns null when the file is missing or cannot be loaded as an image, so callers only have
    /// to check for null.
    /// </summary>
    public static Image Img(string name) {
        try { string p = Path.Combine(Home, name); return File.Exists(p) ? Image.FromFile(p) : null; }
        catch { return null; }
    }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // Options are parsed before the switch so every command sees the same case-insensitive
        // table.
        var opts = Args(args);
        // Commands match in any case; with no arguments the tool falls through to the default case
        // and opens the dialog.
        string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "license";
        try {
            switch (cmd) {
                case "status": {
                    bool usable;
                    // Exit code 0 means a valid registration or a running trial; 1 means the trial
                    // has ended.
                    Console.WriteLine(Lic.Describe(out usable));
                    return usable ? 0 : 1;
                }
                case "activate": {
                    // A missing --code option is passed on as an empty string, which Activate
                    // rejects as too short.
                    string err = Lic.Activate(opts.ContainsKey("code") ? opts["code"] : "");
                    // Passing --quiet, with or without a value, suppresses the message box so
                    // scripts rely on the exit code alone.
                    if (!opts.ContainsKey("quiet"))
                        MessageBox.Show(err ?? "drasaLia is registered.", "drasaLia",
                            MessageBoxButtons.OK, err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    return err == null ? 0 : 1;
                }
                case "release": {
                    string err = Lic.Release();
                    if (!opts.ContainsKey("quiet"))
                        MessageBox.Show(err ?? "The unlock code is released. You can now register it on another computer.",
                            "drasaLia", MessageBoxButtons.OK,
                            err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    return err == null ? 0 : 1;
                }
                default:
                    // Unknown commands, such as a typo, open the dialog instead of failing.
                    Application.Run(new LicenseForm());
                    return 0;
            }
        } catch (Exception ex) {
            // Any exception that escapes a command is shown to the user and reported as exit code
            // 2, apart from 0 for success and 1 for a refused request.
            MessageBox.Show(ex.Message, "drasaLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    /// <summary>
    /// Reads "--name value" pairs after the command word; a flag with no value, or one followed by
    /// another "--" argument, maps to "". For example activate --code AB12 --quiet gives code=AB12
    /// and quiet="". Arguments not starting with "--" are skipped unless they follow a flag, and a
    /// repeated flag keeps its last value.
    /// </summary>
    static Dictionary<string, string> Args(string[] args) {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Length; i++) {
            if (args[i].StartsWith("--")) {
                string k = args[i].Substring(2);
                // The pre-increment consumes the value so the loop does not inspect it again as a
                // possible flag.
                d[k] = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "";
            }
        }
        return d;
    }

    /// <summary>
    /// Sent to the service as "version" with trial and activation requests.
    /// </summary>
    public static string Version = "1.0";
}

static class Look {
    public static readonly Color Blue = Color.FromArgb(24, 95, 165);
    public static readonly Color Text = Color.FromArgb(10, 15, 30);
    public static readonly Color Line = Color.FromArgb(220, 224, 230);
    public static readonly Color Band = Color.FromArgb(244, 246, 251);
    public static readonly Color Red  = Color.FromArgb(180, 35, 24);

    /// <summary>
    /// Builds a white strip 76 pixels high with optional images at both ends and a title between
    /// them. With width 460 the title starts at x=210 and is 170 wide, ending at 380, just before
    /// the right image at x=390.
    /// </summary>
    public static Panel Header(int width) {
        Panel h = new Panel { Location = new Point(0, 0), Size = new Size(width, 76),
                              BackColor = Color.White };
        Image usa = Program.Img("pelvodexusa.png");
        Image logo = Program.Img("drasalia-logo.png");
        // Each image is added only if it loaded, so a missing file leaves a gap instead of an
        // error.
        if (usa != null)
            h.Controls.Add(new PictureBox { Image = usa, SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(14, 12), Size = new Size(188, 52) });
        if (logo != null)
            h.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(width - 70, 10), Size = new Size(56, 56) });
        h.Controls.Add(new Label { Text = "drasaLia", Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            ForeColor = Text, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Location = new Point(210, 22), Size = new Size(width - 290, 32) });
        // The one-pixel divider sits on the strip's last row, at y=75.
        h.Controls.Add(new Panel { Location = new Point(0, 75), Size = new Size(width, 1), BackColor = Line });
        return h;
    }

    public static void Icon(Form f) {
        // Failure to read the executable's icon is ignored so the form still opens with the
        // default icon.
        try { f.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    }

    public static void Open(string url) {
        // UseShellExecute hands the URL or file path to the shell's default handler; errors are
        // swallowed and nothing is shown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    public static void Help() {
        // A help page shipped next to the executable is preferred; the web help page is the
        // fallback.
        string local = Path.Combine(Program.Home, "drasalia-help.html");
        Open(File.Exists(local) ? local : "https://vendor.example/drasalia-help");
    }
}

/// <summary>
/// Licence dialog: shows the current state, lets the user buy, enter an unlock code, or release
/// this computer's registration.
/// </summary>
class LicenseForm : Form {
    readonly Label info, codeLabel, status;
    readonly TextBox code;
    readonly Button buy, act, release;
    readonly Label orReseller;
    readonly LinkLabel findReseller;

    public LicenseForm() {
        Text = "drasaLia licence";
        Look.Icon(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 350);
        Font = new Font("Segoe UI", 9f);
        BackColor = Color.White;
        Controls.Add(Look.Header(460));

        // Filled by ShowState with the summary from Lic.Describe.
        info = new Label { Location = new Point(16, 84), Size = new Size(428, 34), ForeColor = Look.Text };

        buy = new Button { Text = "Buy now", Location = new Point(16, 122), Size = new Size(110, 28) };
        orReseller = new Label { Text = "Or buy from your pelvoDex reseller.",
                                 Location = new Point(136, 128), AutoSize = true, ForeColor = Look.Text };
        findReseller = new LinkLabel { Text = "Find a reseller", Location = new Point(338, 128), AutoSize = true };

        codeLabel = new Label { Text = "Unlock code from your purchase email:",
                                Location = new Point(16, 166), Size = new Size(428, 20), ForeColor = Look.Text };
        // Typed text is shown upper-cased; Activate also upper-cases and strips whitespace, so
        // pasted codes work either way.
        code = new TextBox { Location = new Point(16, 190), Size = new Size(428, 26),
                             Font = new Font("Consolas", 11f),
                             CharacterCasing = CharacterCasing.Upper };
        // Shows progress and results of registering or releasing: blue for progress and success,
        // red for errors.
        status = new Label { Location = new Point(16, 222), Size = new Size(428, 66), ForeColor = Look.Blue };

        buy.Click += (s, e) => Look.Open(Lic.BuyUrl);
        findReseller.LinkClicked += (s, e) => Look.Open(Lic.ResellersUrl);

        Panel bar = new Panel { Location = new Point(0, 296), Size = new Size(460, 54), BackColor = Look.Band };
        LinkLabel help = new LinkLabel { Text = "Help", Location = new Point(16, 18), AutoSize = true };
        release = new Button { Text = "Release this licence", Location = new Point(110, 12), Size = new Size(146, 28) };
        act = new Button { Text = "Register", Location = new Point(262, 12), Size = new Size(88, 28) };
        Button close = new Button { Text = "Close", Location = new Point(356, 12), Size = new Size(88, 28),
                                    DialogResult = DialogResult.Cancel };
        bar.Controls.AddRange(new Control[] { help, release, act, close });

        Controls.AddRange(new Control[] { info, buy, orReseller, findReseller,
                                          codeLabel, code, status, bar });
        // Escape closes the dialog and Enter triggers Register.
        CancelButton = close;
        AcceptButton = act;
        help.LinkClicked += (s, e) => Look.Help();

        act.Click += (s, e) => {
            // The button is disabled and the form repainted before the call because Activate
            // blocks the UI thread on the network request, so "Registering..." would not appear
            // without Refresh.
            act.Enabled = false;
            status.ForeColor = Look.Blue;
            status.Text = "Registering...";
            Refresh();
            string err = Lic.Activate(code.Text);
            act.Enabled = true;
            if (err != null) {
                status.ForeColor = Look.Red;
                status.Text = err;
            } else {
                status.ForeColor = Look.Blue;
                status.Text = "drasaLia is registered. Restart your AI app if it was open.";
                // On success the purchase and code controls are hidden and the release button
                // appears.
                ShowState();
            }
        };
        release.Click += (s, e) => {
            // Asks for confirmation first because releasing makes the product stop working on this
            // computer.
            var go = MessageBox.Show("Release the unlock code from this computer?\n\n"
                     + "drasaLia stops working here; you can then register the same code on another computer.",
                "drasaLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
            string err = Lic.Release();
            status.ForeColor = err == null ? Look.Blue : Look.Red;
            status.Text = err ?? "The unlock code is released. Register it on your other computer.";
            // Called on error too, which keeps the controls in line with whatever is now stored.
            ShowState();
        };

        // A trial is requested only when nothing valid is stored: TrialDaysLeft returns -1 for no
        // trial, so an expired trial (0) is never re-requested. This network call runs before the
        // dialog is shown.
        if (!Lic.IsRegistered() && Lic.TrialDaysLeft() < 0) {
            string err = Lic.RequestTrial();
            if (err != null) { status.ForeColor = Look.Red; status.Text = err; }
        }
        ShowState();
    }

    /// <summary>
    /// Re-reads the stored licence each time, so the controls match the registry rather than any
    /// earlier result.
    /// </summary>
    void ShowState() {
        bool usable;
        info.Text = Lic.Describe(out usable);
        bool registered = Lic.IsRegistered();
        // Registered users see only the release button; everyone else sees the buy links and code
        // entry.
        foreach (Control c in new Control[] { buy, orReseller, findReseller, codeLabel, code, act })
            c.Visible = !registered;
        release.Visible = registered;
    }
}
