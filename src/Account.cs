/*
 * Keeps the signed-in account on this PC and talks to the website's auth endpoints. The account
 * name and the encrypted login key share one current-user registry key: Save writes both, Clear
 * removes only the key, and the Key getter decrypts it and returns null on any failure. Every
 * request goes through Post, which sends JSON and returns the parsed reply even for HTTP error
 * statuses. Each caller then checks its own fields (token, key, keyInvalid, error), and a rejected
 * key is reported as KeyRejectedException, apart from other failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

sealed class KeyRejectedException : Exception { }

// The account's login key lives in the current user's registry, encrypted with
// DPAPI so only this Windows account can read it.
static class Account
{
    /// <summary>
    /// The same extra entropy is passed to both Protect and Unprotect. A blob decrypts only with
    /// these bytes and under the same Windows user.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DraraLio launcher key");

    // The name for the account on file, read-only. Call Account.Save to change it.
    public static string Name
    {
        get
        {
            try
            {
                // AccountName survives Clear, so the dialog can still pre-fill the username after
                // signing out.
                using (var k = Registry.CurrentUser.OpenSubKey("Software\\DraraLio\\Launcher"))
                    return k == null ? null : k.GetValue("AccountName") as string;
            }
            catch { return null; }
        }
    }

    // The current login key, or null when nobody is signed in.
    public static string Key
    {
        get
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey("Software\\DraraLio\\Launcher"))
                {
                    // A value of another registry kind reads as null through the as cast.
                    var blob = k == null ? null : k.GetValue("AccountKey") as byte[];
                    if (blob == null) return null;
                    string plain = Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
                    // A decrypted value of any length other than 64 counts as no key, which
                    // matches the 64-character check applied to keys coming from the website.
                    return plain.Length == 64 ? plain : null;
                }
            }
            catch { return null; }
        }
    }

    public static void Save(string name, string key)
    {
        // Encrypted before it is stored.
        try
        {
            // Any failure in Protect or the registry is swallowed, so callers cannot tell whether
            // the key was stored.
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser);
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\DraraLio\\Launcher"))
            {
                k.SetValue("AccountName", name);
                k.SetValue("AccountKey", blob, RegistryValueKind.Binary);
            }
        }
        catch { }
    }

    // Sign out of this PC.
    public static void Clear()
    {
        try
        {
            // Passing false makes a missing value a no-op; AccountName is left in place.
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\DraraLio\\Launcher"))
                k.DeleteValue("AccountKey", false);
        }
        catch { }
    }

    // Password login. The website hands back a token and, when "remember" is on,
    // a new login key.
    public static string TokenWithPassword(string name, string pw, string world, bool keep, out string newKey)
    {
        // remember goes out as a JSON boolean. The reply's key is taken only when it is a
        // 64-character string; otherwise newKey is null.
        var json = Post("api/auth/game-token", new Dictionary<string, object>
        {
            { "username", name }, { "password", pw }, { "world", world }, { "remember", keep }
        });
        object k;
        newKey = json.TryGetValue("key", out k) && k is string && ((string)k).Length == 64 ? (string)k : null;
        return TokenFrom(json);
    }

    // Login key login. Throws KeyRejectedException the moment the website says no,
    // so the launcher can fall back to asking for the password.
    public static string TokenWithKey(string key, string world)
    {
        var json = Post("api/auth/game-token", new Dictionary<string, object>
        {
            { "key", key }, { "world", world }
        });
        object r;
        // keyInvalid is checked before TokenFrom, so a rejected key raises KeyRejectedException
        // rather than the general error.
        if (json.TryGetValue("keyInvalid", out r) && r is bool && (bool)r) throw new KeyRejectedException();
        return TokenFrom(json);
    }

    // Trade the username and password for an account key, saved on this PC.
    public static void SignIn(string name, string pw)
    {
        var json = Post("api/auth/launcher-login", new Dictionary<string, object>
        {
            { "username", name }, { "password", pw }
        });
        object k;
        // This branch is the only way SignIn succeeds. The stored name is the one the website
        // returns when present, and otherwise the typed one.
        if (json.TryGetValue("key", out k) && k is string && ((string)k).Length == 64)
        {
            object n;
            Save(json.TryGetValue("name", out n) && n is string ? (string)n : name, (string)k);
            return;
        }
        object err;
        if (json.TryGetValue("error", out err) && err is string) throw new Exception((string)err);
        throw new Exception("Sign in failed.");
    }

    // The character picked on the website. Throws KeyRejectedException if the
    // website says the key is no longer valid, so the launcher can sign back in.
    public static Dictionary<string, object> Character(string key, string world)
    {
        var json = Post("api/auth/launcher-character", new Dictionary<string, object>
        {
            { "key", key }, { "world", world }
        });
        object r;
        // On success the whole reply is returned and the caller reads the character fields from
        // it.
        if (json.TryGetValue("keyInvalid", out r) && r is bool && (bool)r) throw new KeyRejectedException();
        object err;
        if (json.TryGetValue("error", out err) && err is string) throw new Exception((string)err);
        return json;
    }

    // Forget the key on the website.
    public static void Logout(string key)
    {
        // The reply is ignored, but a network or parse failure in Post still throws to the caller.
        Post("api/auth/launcher-logout", new Dictionary<string, object> { { "key", key } });
    }

    /// <summary>
    /// LastName is updated even when the same reply then turns out to carry an error. A token must
    /// be a non-empty string; otherwise the website's error text, or a generic message, is thrown.
    /// </summary>
    static string TokenFrom(Dictionary<string, object> json)
    {
        object n, tok, err;
        if (json.TryGetValue("name", out n) && n is string) LastName = (string)n;
        if (json.TryGetValue("token", out tok) && tok is string && ((string)tok).Length > 0)
            return (string)tok;
        if (json.TryGetValue("error", out err) && err is string) throw new Exception((string)err);
        throw new Exception("Login failed.");
    }

    // Display name from the last successful login.
    public static string LastName;

    /// <summary>
    /// The path is appended to the site root, so it must have no leading slash. An HTTP error that
    /// still has a response, such as 401, has its body read and parsed so callers see the website's
    /// error field. Only a failure with no response at all becomes the connection message, and a
    /// body that is not a JSON object becomes the unexpected-answer message.
    /// </summary>
    static Dictionary<string, object> Post(string path, Dictionary<string, object> data)
    {
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        byte[] bytes = Encoding.UTF8.GetBytes(ser.Serialize(data));
        var req = (HttpWebRequest)WebRequest.Create("https://www.game-site.example/" + path);
        req.Method = "POST";
        req.ContentType = "application/json";
        req.UserAgent = "ZallaRio/2.0";
        req.Referer = "https://www.game-site.example/";
        req.Headers["Origin"] = "https://www.game-site.example";
        // 20000 milliseconds, that is 20 seconds.
        req.Timeout = 20000;
        req.ContentLength = bytes.Length;

        string text;
        try
        {
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                text = r.ReadToEnd();
        }
        catch (WebException we)
        {
            if (we.Response == null)
                throw new Exception("Could not reach the DraraLio website. Check your internet connection.");
            using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                text = r.ReadToEnd();
        }
        try
        {
            return ser.Deserialize<Dictionary<string, object>>(text);
        }
        catch
        {
            throw new Exception("The website sent an unexpected answer. Try again in a moment.");
        }
    }
}
