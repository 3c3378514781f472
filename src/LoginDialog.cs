/*
 * Shows a modal sign-in form that either signs the account in on this PC, when no game is given,
 * or trades a username and password for a play token for one game. The constructor lays out the
 * controls and pre-fills the username. The accept button runs TryLogin, which locks the inputs,
 * calls Account on a background thread and posts the outcome back to the UI thread. On success it
 * stores the name under the game's registry key, sets Token and closes with DialogResult.OK. On
 * failure it shows the message and lets the user try again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

sealed class LoginDialog : Form
{
    /// <summary>
    /// Set only on success. It holds the website's play token when a game was given, or an empty
    /// string after an account-only sign-in, so read it only after DialogResult.OK.
    /// </summary>
    public string Token;

    private readonly Game game;
    private readonly TextBox user;
    private readonly TextBox pass;
    private readonly Label error;
    private readonly Button ok;
    private readonly Button cancel;

    /// <summary>
    /// Every position and size in the constructor passes through this, so all of them go through
    /// Program.S the same way.
    /// </summary>
    static int S(float v) { return Program.S(v); }

    // The account-only sign-in.
    public LoginDialog() : this(null) { }

    public LoginDialog(Game g)
    {
        game = g;
        // A null game means account-only sign-in: the title, blurb and button texts change, and
        // the remember box is hidden because SignIn saves the key whenever the website returns
        // one.
        Text = g == null ? "Sign in - DraraLio" : "Log in - " + g.Name;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(360), S(250));
        BackColor = Theme.Ink;
        ForeColor = Theme.OnDark;
        Font = Theme.F(9.5f, FontStyle.Regular);

        var blurb = new Label { Text = "Use your DraraLio website account.", AutoSize = false, ForeColor = Theme.Muted };
        blurb.SetBounds(S(20), S(16), S(320), S(20));

        var userLbl = new Label { Text = "Username", AutoSize = false };
        userLbl.SetBounds(S(20), S(44), S(320), S(18));
        user = new TextBox();
        user.SetBounds(S(20), S(64), S(320), S(26));
        user.MaxLength = 13;

        var passLbl = new Label { Text = "Password", AutoSize = false };
        passLbl.SetBounds(S(20), S(96), S(320), S(18));
        pass = new TextBox();
        pass.SetBounds(S(20), S(116), S(320), S(26));
        pass.MaxLength = 64;
        pass.UseSystemPasswordChar = true;

        // Checked by default, so the password path asks the website for a login key unless the
        // user opts out.
        remember = new CheckBox { Text = "Keep me signed in on this PC" };
        remember.Checked = true;
        remember.SetBounds(S(20), S(148), S(320), S(22));

        error = new Label { AutoSize = false, ForeColor = Theme.Gold };
        error.SetBounds(S(20), S(172), S(320), S(34));

        ok = new Button { Text = g == null ? "Sign in" : "Play" };
        cancel = new Button { Text = g == null ? "Later" : "Cancel" };

        if (g == null)
        {
            blurb.Text = "Sign in with your DraraLio website account.";
            remember.Visible = false;
        }

        ok.SetBounds(S(160), S(210), S(86), S(28));
        cancel.SetBounds(S(254), S(210), S(86), S(28));
        foreach (var b in new[] { ok, cancel })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Theme.Ink3;
            b.ForeColor = Color.White;
        }
        ok.BackColor = Theme.OrangeDark;
        // Only Cancel carries a DialogResult and closes the form by itself; OK has none, so
        // pressing it or Enter only starts TryLogin, and the form closes later from the worker's
        // callback.
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = ok;
        CancelButton = cancel;

        ok.Click += delegate { TryLogin(); };

        Controls.AddRange(new Control[] { blurb, userLbl, user, passLbl, pass, remember, error, ok, cancel });

        // The account name saved by Account.Save wins over the game's own LoginName value; both
        // reads give null rather than throwing.
        string savedName = Account.Name ?? SavedName();
        if (!string.IsNullOrEmpty(savedName))
        {
            user.Text = savedName;
        }

        // Focus is set once the form is shown, since a control on a form that is not yet visible
        // cannot take focus.
        Shown += delegate
        {
            if (user.Text.Length > 0)
            {
                pass.Focus();
            }
            else
            {
                user.Focus();
            }
        };
    }

    /// <summary>
    /// Assigned in the constructor; TryLogin reads Checked on the UI thread before the worker
    /// starts.
    /// </summary>
    private readonly CheckBox remember;

    /// <summary>
    /// Returns null when there is no game, no key, a value that is not a string, or any registry
    /// error.
    /// </summary>
    string SavedName()
    {
        if (game == null) return null;
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(game.RegKey))
            {
                return k == null ? null : k.GetValue("LoginName") as string;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// A null name removes LoginName. CreateSubKey makes the key if needed, and errors are
    /// swallowed so a registry failure never spoils a login that already succeeded.
    /// </summary>
    void SaveName(string name)
    {
        if (game == null) return;
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(game.RegKey))
            {
                if (name == null) k.DeleteValue("LoginName", false);
                else k.SetValue("LoginName", name);
            }
        }
        catch { }
    }

    void TryLogin()
    {
        // The name is trimmed but the password is not, so spaces typed in a password are sent as
        // they are.
        string name = user.Text.Trim();
        string pw = pass.Text;

        if (name.Length == 0 || pw.Length == 0)
        {
            error.Text = "Enter your username and password.";
            return;
        }

        // Every input is disabled so a second click cannot start another request while one is
        // running.
        error.Text = "Logging in...";
        ok.Enabled = false;
        cancel.Enabled = false;
        user.Enabled = false;
        pass.Enabled = false;

        // The website talks over HTTPS; keep the UI responsive while it does.
        bool keep = remember.Checked;
        var t = new Thread(delegate()
        {
            // tok stays null on any failure. A non-null tok, including the empty string from
            // SignIn, is the success signal checked in the callback.
            string tok = null;
            string err = null;
            try
            {
                if (game == null)
                {
                    Account.SignIn(name, pw);
                    tok = "";
                }
                else
                {
                    string newKey;
                    // newKey is non-null only when the website returned a 64-character key;
                    // storing it lets later calls use TokenWithKey instead of the password.
                    tok = Account.TokenWithPassword(name, pw, game.Key, keep, out newKey);
                    if (newKey != null) Account.Save(name, newKey);
                }
            }
            catch (Exception e) { err = e.Message; }

            try
            {
                // Controls belong to the UI thread, so the result is posted with BeginInvoke; if
                // that throws, for example after the form is gone, the empty catch drops the
                // result.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    ok.Enabled = true;
                    cancel.Enabled = true;
                    user.Enabled = true;
                    pass.Enabled = true;

                    if (tok != null)
                    {
                        // The name is remembered only after a successful login, so a mistyped name
                        // is not kept.
                        SaveName(name);
                        Token = tok;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        // Shows the exception text from Account, such as the website's own error
                        // message.
                        error.Text = err ?? "Login failed.";
                        // The password is selected so that typing replaces it on the next try.
                        pass.SelectAll();
                        pass.Focus();
                    }
                });
            }
            catch { }
        });
        // As a background thread, a request that is still running does not keep the process alive
        // after the forms close.
        t.IsBackground = true;
        t.Start();
    }

    string Request(string name, string pw)
    {
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        string body = ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
        {
            { "username", name },
            { "password", pw },
            { "world", game.Key }
        });
        var bytes = Encoding.UTF8.GetBytes(body);

        var req = (HttpWebRequest)WebRequest.Create("https://www.game-site.example/api/auth/game-token");
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "ZallaRio/2.0";
        req.Referer = "https://www.game-site.example/";
        req.Headers["Origin"] = "https://www.game-site.example";
        req.Timeout = 20000;
        req.ContentLength = bytes.Length;

        string text;
        try
        {
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                text = r.ReadToEnd();
            }
        }
        catch (WebException we)
        {
            // Still capture the JSON error body (401, 403, ...).
            if (we.Response == null)
                throw new Exception("Could not reach the DraraLio website. Check your internet connection.");
            using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
            {
                text = r.ReadToEnd();
            }
        }

        System.Collections.Generic.Dictionary<string, object> json;
        try
        {
            json = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text);
        }
        catch
        {
            throw new Exception("The website sent an unexpected answer. Try again in a moment.");
        }

        object tok;
        if (json.TryGetValue("token", out tok) && tok is string && ((string)tok).Length > 0)
            return (string)tok;

        object err;
        if (json.TryGetValue("error", out err) && err is string)
            throw new Exception((string)err);

        throw new Exception("Login failed.");
    }
}
