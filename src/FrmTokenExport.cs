/*
 * Gets an OAuth2 access token from ANAF with a client certificate from the user's store and saves
 * it, transformed, to an INI file the user picks. Program.Main runs the form, and its Shown event
 * starts StartProcess. StartProcess picks a certificate with getCert, reads the authorization code
 * from the final redirected URI of the authorize request, posts that code to the token endpoint
 * and maps the JSON reply onto Token. It then passes the token through Proceduri.EncodeString and
 * writes it with IniFile. The _animationRunning flag is shared by StartProcess and
 * AnimateLabelAsync and stops the status animation when cleared.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TokenExportAnaf
{
    public partial class FrmTokenExport : Form
    {
        public FrmTokenExport()
        {
            // InitializeComponent also hooks Shown to FrmTokenExport_Shown, so the process begins
            // only once the form is on screen.
            InitializeComponent();
        }
        /// <summary>
        /// Loop condition for AnimateLabelAsync: set true just before the authorize request, and
        /// set false on the exit paths to end the loop.
        /// </summary>
        private bool _animationRunning = false;

        /// <summary>
        /// An async void handler, so exceptions are not returned to a caller; StartProcess catches
        /// its own errors and reports them in message boxes.
        /// </summary>
        private async void FrmTokenExport_Shown(object sender, EventArgs e)
        {
            await StartProcess();
        }

        /// <summary>
        /// Sets the status text directly on the UI thread, or marshals through Invoke when called
        /// from another thread.
        /// </summary>
        private void UpdateLoadingLabel(string text)
        {
            if (lblStatus.InvokeRequired)
            {
                lblStatus.Invoke(new Action(() => lblStatus.Text = text));
            }
            else
            {
                lblStatus.Text = text;
            }
        }

        /// <summary>
        /// Cycles through the four frames every 300 ms while the flag is set, with frame wrapping
        /// as 0,1,2,3,0 because (3 + 1) % 4 = 0. Callers stop it by clearing the flag and then
        /// awaiting the task, so no late frame overwrites the next status text.
        /// </summary>
        private async Task AnimateLabelAsync()
        {
            string[] frames = { "⏳", "⌛", "🔄", "💾" };
            int frame = 0;
            while (_animationRunning)
            {
                UpdateLoadingLabel($"{frames[frame]} Se proceseaza tokenul...");
                frame = (frame + 1) % frames.Length;
                await Task.Delay(300);
            }
        }

        private async Task StartProcess()
        {
            string code = "";
            string URL_getToken = "https://logincert.anaf.ro/anaf-oauth2/v1/token";
            string clientId = "YOUR_CLIENT_ID";
            string clientSecret = "YOUR_CLIENT_SECRET";
            string REDIRECT_URI = "https://www.anaf.ro";
            string URL_authorize = "https://logincert.anaf.ro/anaf-oauth2/v1/authorize";

            if (string.IsNullOrWhiteSpace(clientId))
            {
                MessageBox.Show("Lipseste ClientID");
                this.Close();
                return;
            }            
            if (string.IsNullOrWhiteSpace(clientSecret))
            {
                MessageBox.Show("Lipseste SecretID");
                this.Close();
                return;
            }
           

            string uriEncoded = Uri.EscapeDataString(REDIRECT_URI);
            string url = $"{URL_authorize}?response_type=code&client_id={clientId}&redirect_uri={uriEncoded}&token_content_type=jwt";

            try
            {
                UpdateLoadingLabel("🔐 Se selecteaza certificatul...");
                // Gives the label a moment to repaint before the certificate dialog may block the
                // UI.
                await Task.Delay(200); // mic delay vizual

                // Manual mode makes the handler send only the certificates added to
                // ClientCertificates during the TLS handshake; UseProxy false bypasses the system
                // proxy.
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    UseProxy = false
                };

                // Null means either no matching certificate or a cancelled selection dialog; both
                // end the process.
                var cert = getCert();
                if (cert == null)
                {
                    MessageBox.Show("Nu a fost selectat niciun certificat valid.");
                    Close();
                    return;
                }

                handler.ClientCertificates.Add(cert);

                using (var client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Add("token_content_type", "jwt");
                    HttpResponseMessage response = null;
                    try
                    {
                        UpdateLoadingLabel("🌐 Se obtine codul de autorizare...");
                        _animationRunning = true;
                        var animationTask = AnimateLabelAsync();
                        // By default the handler follows redirects, so RequestMessage.RequestUri
                        // ends up as the last redirected address, which is where the authorization
                        // code arrives.
                        response = await client.GetAsync(url);
                        if (response.RequestMessage?.RequestUri != null &&
                            response.RequestMessage.RequestUri.Query.Contains("code="))
                        {
                            // Example: "?code=abc&state=x" loses its "?", splits into "code=abc"
                            // and "state=x", and the first part gives code "abc".
                            string query = response.RequestMessage.RequestUri.Query;
                            if (query.StartsWith("?"))
                                query = query.Substring(1);
                            var parametri = query.Split('&');
                            foreach (var param in parametri)
                            {
                                if (param.StartsWith("code="))
                                {
                                    code = param.Substring("code=".Length);
                                    break;
                                }
                            }

                            if (string.IsNullOrWhiteSpace(code))
                            {
                                _animationRunning = false;
                                await animationTask;
                                MessageBox.Show("Nu s-a putut extrage codul de autorizare.");
                                this.Close();
                                return;
                            }
                            UpdateLoadingLabel("📡 Se solicita tokenul de la ANAF...");
                            // Form-urlencoded body for the authorization_code grant; the
                            // redirect_uri must match the one sent to the authorize endpoint.
                            var requestBody = $"grant_type=authorization_code&code={code}&client_id={clientId}&client_secret={clientSecret}&redirect_uri={uriEncoded}&token_content_type=jwt";

                            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, URL_getToken)
                            {
                                Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")
                            };
                            tokenRequest.Headers.Add("token_content_type", "JWT");
                            try
                            {
                                response = await client.SendAsync(tokenRequest);
                                string resultString = await response.Content.ReadAsStringAsync();

                                // A quick substring check before parsing; replies without
                                // "access_token" are shown to the user in full.
                                if (!string.IsNullOrWhiteSpace(resultString) && resultString.Contains("access_token"))
                                {
                                    Token? tokenJson = JsonSerializer.Deserialize<Token>(resultString);
                                    if (tokenJson == null || string.IsNullOrWhiteSpace(tokenJson.access_token))
                                    {
                                        _animationRunning = false;
                                        await animationTask;
                                        MessageBox.Show("Raspuns invalid primit de la server.");
                                        this.Close();
                                        return;
                                    }
                                    // The animation is stopped before the save dialog so that it
                                    // cannot overwrite the save status text.
                                    _animationRunning = false;
                                    await animationTask;

                                    UpdateLoadingLabel("💾 Se salveaza tokenul criptat...");

                                    SaveFileDialog dlg = new SaveFileDialog
                                    {
                                        Title = "Salveaza settingsToken.ini",
                                        Filter = "INI files (*.ini)|*.ini|All files (*.*)|*.*",
                                        FileName = "settingsToken.ini"
                                    };

                                    if (dlg.ShowDialog() != DialogResult.OK)
                                    {
                                        MessageBox.Show("Salvarea a fost anulata.");
                                        this.Close();
                                        return;
                                    }

                                    string path = dlg.FileName;
                                    Proceduri p = new Proceduri();
                                    var iniFile = new IniFile(path);
                                    // Both values go to the "Settings" section, the default in
                                    // IniFile.Write; the token is stored only in its EncodeString
                                    // form, which DecodeString reverses.
                                    iniFile.Write("token", p.EncodeString(tokenJson.access_token));
                                    // Absolute local expiry in current-culture format, e.g.
                                    // expires_in 3600 gives the time one hour after the reply was
                                    // handled.
                                    iniFile.Write("token_expires", DateTime.Now.AddSeconds(tokenJson.expires_in).ToString());

                                    UpdateLoadingLabel("✔ Fisierul a fost salvat cu succes.");
                                    await Task.Delay(500);

                                    MessageBox.Show("Tokenul a fost preluat si fisierul settingsToken.ini a fost salvat cu succes.");
                                    this.Close();
                                }
                                else
                                {
                                    _animationRunning = false;
                                    await animationTask;
                                    MessageBox.Show("Tokenul NU a fost preluat. Rezultat primit: " + resultString);
                                    this.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                _animationRunning = false;
                                await animationTask;
                                MessageBox.Show("Eroare la cererea token: " + ex.Message);
                                this.Close();
                            }
                        }
                        else
                        {
                            _animationRunning = false;
                            await animationTask;
                            MessageBox.Show("Tokenul NU a fost preluat.");
                            this.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures of the authorize request as well as exceptions from the
                        // parsing and save steps above, because the inner catch covers only the
                        // token request.
                        _animationRunning = false;
                        MessageBox.Show("Eroare la autorizare: " + ex.Message);
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _animationRunning = false;
                MessageBox.Show("Eroare generala: " + ex.Message);
                this.Close();
            }
        }


        /// <summary>
        /// Searches the current user's personal store for certificates valid at this moment. With
        /// validOnly false, the chain is not checked. Unless toate is true, only certificates whose
        /// upper-cased issuer name contains one of the listed fragments are kept. Two or more
        /// matches open a single-choice dialog, one match is returned without a prompt, and none
        /// returns null. The store is closed on each of these paths.
        /// </summary>
        public static X509Certificate2 getCert(bool toate = false) // aceasta metoda alege certificatul din storageul de certificate digitale
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            X509Certificate2Collection filteredCerts = new X509Certificate2Collection();
            string serialNumber = "";
            foreach (X509Certificate2 cert in certificates)
            {
                if (toate
                    || cert.IssuerName.Name.ToUpper().Contains("CERTSIGN")
                    || cert.IssuerName.Name.ToUpper().Contains("DIGISIGN")
                    || cert.IssuerName.Name.ToUpper().Contains("TRAN")
                    || cert.IssuerName.Name.ToUpper().Contains("ALFASIGN")
                    || cert.IssuerName.Name.ToUpper().Contains("CERT DIGI")
                    || cert.IssuerName.Name.ToUpper().Contains("CERTDIGITAL")
                    || cert.IssuerName.Name.ToUpper().Contains("DE CALCUL"))
                {
                    if (string.IsNullOrEmpty(serialNumber) || cert.SerialNumber == serialNumber)
                        filteredCerts.Add(cert);
                }
            }
            if (filteredCerts.Count > 1)
            {
                // An empty selection means the user cancelled, and this returns null.
                X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(filteredCerts, "Alege certificatul", "Select a certificate from the following list to get information on that certificate", X509SelectionFlag.SingleSelection);
                store.Close();
                if (sel.Count == 0)
                    return null;

                return sel[0];
            }
            else if (filteredCerts.Count == 1)
            {
                store.Close();
                return filteredCerts[0];
            }
            else
            {
                store.Close();
                return null;
            }
        }
    }
    /// <summary>
    /// Thin wrapper over the Win32 INI profile functions, bound to the one file path given at
    /// construction.
    /// </summary>
    public class IniFile
    {
        public string PathFile;

        /// <summary>
        /// Returns nonzero on success and zero on failure, which Write turns into an IOException.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Copies the value into retVal, up to size characters, and falls back to def when the key
        /// is missing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        public IniFile(string iniPath)
        {
            PathFile = iniPath;
        }

        /// <summary>
        /// Creates the file, section or key if needed and replaces any existing value for the key.
        /// </summary>
        public void Write(string key, string value, string section = "Settings")
        {
            if (WritePrivateProfileString(section, key, value, PathFile) == 0)
                throw new IOException("Nu s-a putut scrie fisierul " + PathFile);
        }

        /// <summary>
        /// Returns "" for a missing key or file; values longer than the 1024-character buffer come
        /// back truncated.
        /// </summary>
        public string Read(string key, string section = "Settings")
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(1024);
            GetPrivateProfileString(section, key, "", result, 1024, PathFile);
            return result.ToString();
        }
    }

    public class Proceduri
    {
        /// <summary>
        /// Shifts letters by 3 and then Base64-encodes the UTF-8 bytes, e.g. "ab" becomes "de" and
        /// then "ZGU=".
        /// </summary>
        public string EncodeString(string input)
        {
            string caesarEncoded = CaesarCipher(input, 3);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(caesarEncoded));
        }
        /// <summary>
        /// Runs EncodeString backwards: Base64 decode, then shift by -3. Input that is not valid
        /// Base64 throws FormatException.
        /// </summary>
        public string DecodeString(string encodedInput)
        {
            byte[] byteArray = Convert.FromBase64String(encodedInput);
            string caesarDecoded = CaesarCipher(System.Text.Encoding.UTF8.GetString(byteArray), -3);

            return caesarDecoded;
        }
        /// <summary>
        /// Moves each letter by shift and wraps within its own case range for ASCII letters. For
        /// example, 'y' + 3 gives '|', which is above 'z', so 26 is subtracted to give 'b'; 'A' - 3
        /// gives '&gt;', which is below 'A', so 26 is added to give 'X'. Non-letters are copied
        /// unchanged.
        /// </summary>
        public static string CaesarCipher(string input, int shift)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            foreach (char c in input)
            {
                if (char.IsLetter(c))
                {
                    char shifted = (char)(c + shift);

                    if ((char.IsLower(c) && shifted < 'a') || (char.IsUpper(c) && shifted < 'A'))
                    {
                        shifted = (char)(shifted + 26);
                    }
                    else if ((char.IsLower(c) && shifted > 'z') || (char.IsUpper(c) && shifted > 'Z'))
                    {
                        shifted = (char)(shifted - 26);
                    }
                    result.Append(shifted);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // STAThread on Main is needed for WinForms and for the common dialogs used later, such
            // as the save dialog and the certificate picker.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmTokenExport());
        }
    }
    /// <summary>
    /// Property names match the JSON fields exactly, since System.Text.Json is case-sensitive by
    /// default. Fields that are missing leave access_token null and expires_in 0.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
