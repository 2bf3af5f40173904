using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BatchPrinter {
    enum UseMode { Unset, Personal, Commercial }

    // A license key is base64(payload) + "." + base64(signature): the signature is RSA PKCS#1 v1.5
    // over SHA-256 of the payload bytes, made with the private half of PublicKey below. Only the
    // public half is in the program, so the program can check keys but never make one.
    class LicenseInfo {
        public readonly string Key;
        readonly bool signed;

        public LicenseInfo(string key) { Key = key; signed = Licensing.SignatureOk(key); }

        // A key the server revoked stops counting even though its signature still checks out.
        public bool Valid { get { return signed && Licensing.ServerStatus != "revoked"; } }
        public bool Signed { get { return signed; } }
    }

    // The use type, the business trial and the license key, kept in license.ini in the data folder.
    static class Licensing {
        const int TrialDays = 30;
        const string PublicKey = "<RSAKeyValue><Modulus>oIMPx16Bf7sq7dGHu+Mgt/M1ZD6rEEaOKSnnn+5aGxE8AnVZOU0epQvw8Jfw5b8aNrCFAWQ580OMKbguf2htq9ubvX4dcHoO8ohP0jJwuxIbeFnDy90Jd7luVmA1nhSiRtQ/Oxqws6wJbrG3h1+EWvNLl2Gzaebh9GqYOPXuNUI75b4dE+IWRIKi3hgn7RsyTAkl1a8sfCrEOWtOVBuokikKIzJH5kGxV6AEnFWTqR2Tciy/OSIIz1EcomOGlzIbgY8K678Yzfu/jd90lakD8XZQnoaPker4MeFPi+l+6Ky+NBJlP+9YMVY0oyRpgDc6bMfBPuqmGyOVm/fXYkILIQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static UseMode Mode;
        public static DateTime TrialStart = DateTime.MinValue;
        public static LicenseInfo License;
        public static DateTime LastServerCheck = DateTime.MinValue;
        public static string ServerStatus = "";

        public static string FilePath { get { return Path.Combine(Program.DataDir, "license.ini"); } }

        // A missing or unreadable file leaves the fresh state: use type not chosen yet.
        public static void Load() {
            Mode = UseMode.Unset; TrialStart = DateTime.MinValue; License = null;
            LastServerCheck = DateTime.MinValue; ServerStatus = "";
            try {
                foreach (string line in File.ReadAllLines(FilePath)) {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    UseMode m;
                    if (k == "mode" && Enum.TryParse(v, true, out m)) Mode = m;
                    else if (k == "trialStart") TrialStart = Day(v);
                    else if (k == "key" && v != "") License = new LicenseInfo(v);
                    else if (k == "lastServerCheck") LastServerCheck = Day(v);
                    else if (k == "serverStatus") ServerStatus = v;
                }
            } catch { }
        }

        public static void Save() {
            try {
                Directory.CreateDirectory(Program.DataDir);
                File.WriteAllLines(FilePath, new[] {
                    "mode=" + Mode,
                    "trialStart=" + Day(TrialStart),
                    "key=" + (License != null ? License.Key : ""),
                    "lastServerCheck=" + Day(LastServerCheck),
                    "serverStatus=" + ServerStatus });
            } catch { }
        }

        static DateTime Day(string s) {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        static string Day(DateTime d) { return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        public static void StartTrialIfNeeded() { if (TrialStart == DateTime.MinValue) TrialStart = DateTime.Today; }

        public static int TrialDaysLeft {
            get {
                if (TrialStart == DateTime.MinValue) return TrialDays;
                return Math.Max(0, TrialDays - (int)(DateTime.Today - TrialStart.Date).TotalDays);
            }
        }

        static bool Licensed { get { return License != null && License.Valid; } }

        public static bool TrialExpired {
            get { return Mode == UseMode.Commercial && !Licensed && TrialStart != DateTime.MinValue && TrialDaysLeft == 0; }
        }

        public static string StatusText {
            get {
                if (License != null && License.Signed) return License.Valid ? "Licensed" : "License revoked by the server";
                if (Mode == UseMode.Personal) return "Personal use";
                if (Mode == UseMode.Commercial) {
                    if (TrialExpired) return "Business trial ended - license required";
                    int d = TrialDaysLeft;
                    return "Business trial - " + d + (d == 1 ? " day left" : " days left");
                }
                return "";
            }
        }

        internal static bool SignatureOk(string key) {
            try {
                string[] parts = key.Trim().Split('.');
                if (parts.Length != 2) return false;
                byte[] payload = Convert.FromBase64String(parts[0]), sig = Convert.FromBase64String(parts[1]);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            } catch { return false; }
        }

        // Takes a key typed by the user. Returns null when it was accepted and saved, else the
        // reason it was refused; a refused key leaves the state as it was.
        public static string TryActivate(string key) {
            key = (key ?? "").Trim();
            if (key == "") return "Please enter a license key.";
            if (key.Split('.').Length != 2) return "This is not a license key. A key looks like two blocks of letters and digits joined by a dot.";
            if (!SignatureOk(key)) return "This license key is not valid. Please check that it was copied completely.";
            License = new LicenseInfo(key);
            ServerStatus = ""; LastServerCheck = DateTime.MinValue;
            Save();
            return null;
        }
    }

    // Asks the license server about a key. The answer is plain text: first line the status
    // ("ok", "revoked", "denied", ...), the rest a message.
    static class LicenseServer {
        // Set from settings.ini (licenseServer); empty turns the check off.
        public static string Url = "https://licenses.example/validate";

        public static bool Enabled { get { return !string.IsNullOrEmpty(Url); } }

        public class Result {
            public bool Reachable;
            public string Status = "";
            public string Message = "";
        }

        // The key is POSTed as the request body. Any network or HTTP error counts as unreachable.
        public static Result Validate(string key) {
            Result r = new Result();
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Method = "POST";
                req.ContentType = "text/plain; charset=utf-8";
                req.Timeout = req.ReadWriteTimeout = 8000;
                byte[] body = Encoding.UTF8.GetBytes(key ?? "");
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string text;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
                int nl = text.IndexOf('\n');
                r.Status = (nl < 0 ? text : text.Substring(0, nl)).Trim().ToLowerInvariant();
                r.Message = nl < 0 ? "" : text.Substring(nl + 1).Trim();
                r.Reachable = true;
            } catch { r.Reachable = false; }
            return r;
        }
    }

    // The License dialog: status, use type, key entry and the way to buy a license.
    class LicenseForm : Form {
        const string UsePersonal = "Personal / non-commercial", UseBusiness = "Business (commercial)";
        readonly Label status = new Label();
        readonly ComboBox useBox = new ComboBox();
        readonly TextBox keyBox = new TextBox();

        public LicenseForm(Action buy) {
            Text = "License";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(440, 250);

            status.SetBounds(16, 14, 408, 22);
            status.Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
            Label useLabel = new Label { Text = "Use type:", AutoSize = true, Location = new Point(16, 52) };
            useBox.DropDownStyle = ComboBoxStyle.DropDownList;
            useBox.Items.AddRange(new object[] { UsePersonal, UseBusiness });
            useBox.SetBounds(110, 48, 314, 24);
            if (Licensing.Mode == UseMode.Personal) useBox.SelectedItem = UsePersonal;
            else if (Licensing.Mode == UseMode.Commercial) useBox.SelectedItem = UseBusiness;
            // Hooked after the initial selection so opening the dialog changes nothing.
            useBox.SelectedIndexChanged += (s, e) => {
                Licensing.Mode = (string)useBox.SelectedItem == UseBusiness ? UseMode.Commercial : UseMode.Personal;
                if (Licensing.Mode == UseMode.Commercial) Licensing.StartTrialIfNeeded();
                Licensing.Save();
                RefreshStatus();
            };

            Label keyLabel = new Label { Text = "License key:", AutoSize = true, Location = new Point(16, 92) };
            keyBox.SetBounds(110, 88, 314, 24);
            if (Licensing.License != null) keyBox.Text = Licensing.License.Key;
            Button activate = new Button { Text = "Activate" };
            activate.SetBounds(324, 120, 100, 28);
            activate.Click += (s, e) => {
                string err = Licensing.TryActivate(keyBox.Text);
                if (err != null) MessageBox.Show(this, err, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else MessageBox.Show(this, "Thank you - the license is activated.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshStatus();
            };

            Button buyBtn = new Button { Text = "Buy a license" };
            buyBtn.SetBounds(16, 206, 130, 28);
            buyBtn.Click += (s, e) => buy();
            Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            close.SetBounds(324, 206, 100, 28);
            CancelButton = close;

            Controls.AddRange(new Control[] { status, useLabel, useBox, keyLabel, keyBox, activate, buyBtn, close });
            RefreshStatus();
        }

        void RefreshStatus() {
            string s = Licensing.StatusText;
            status.Text = s != "" ? s : "Use type not chosen yet";
        }
    }
}
