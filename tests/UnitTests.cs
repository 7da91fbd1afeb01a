/*
 * Holds the helpers the tests share, plus unit tests for the token encoding, the ini file and
 * certificate selection. TestFiles gives each test its own temporary folder and runs outside
 * tools, failing the test when a tool exits nonzero. GetCertTests uses it to have openssl make
 * self-signed certificates with chosen dates in a private user certificate store.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TokenExportAnaf.Tests
{
    static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Run(string file, string arguments, string folder = "")
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            using var process = Process.Start(start)!;
            // Output and error text are joined so that a failing tool's message shows in the
            // assertion. An empty folder leaves the working directory as the test's own.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, $"{file} {arguments}: {output}");
            return output;
        }
    }

    public class ProceduriTests
    {
        [Fact]
        public void EncodeStringShiftsLettersThenBase64AndDecodeStringUndoesIt()
        {
            var proceduri = new Proceduri();
            // With a shift of 3, 'x' wraps to 'a' and 'A' becomes 'D', while '.' and '1' stay as
            // they are before the Base64 step.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("aD.1")), proceduri.EncodeString("xA.1"));
            string token = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJDTj1UZXN0In0.Zz-_09";
            Assert.Equal(token, proceduri.DecodeString(proceduri.EncodeString(token)));
            Assert.Equal("abcABC", Proceduri.CaesarCipher("xyzXYZ", 3));
            Assert.Equal("xyzXYZ", Proceduri.CaesarCipher("abcABC", -3));
            // Digits and the JWT and Base64 punctuation pass through unchanged, which is why the
            // token above survives the round trip.
            Assert.Equal("09-_.=+/ ", Proceduri.CaesarCipher("09-_.=+/ ", 3));
        }
    }

    public class IniFileTests
    {
        [Fact]
        public void WriteReplacesKeysWithinTheirSectionAndReadGivesTheNewest()
        {
            string path = Path.Combine(TestFiles.NewFolder(), "settingsToken.ini");
            var ini = new IniFile(path);
            ini.Write("token", "first");
            ini.Write("token_expires", "12/16/2026 10:00:00");
            ini.Write("token", "second");
            ini.Write("token", "other", "Other");
            // Without a section name the Settings section is used, as the file check below shows.
            // The same key in Other is kept apart from it.
            Assert.Equal("second", ini.Read("token"));
            Assert.Equal("12/16/2026 10:00:00", ini.Read("token_expires"));
            Assert.Equal("other", ini.Read("token", "Other"));
            Assert.Equal("", ini.Read("missing"));
            // The rewritten key keeps its original position, and entries are written as key=value
            // with no spaces.
            Assert.Equal(new[] { "[Settings]", "token=second", "token_expires=12/16/2026 10:00:00", "[Other]", "token=other" }, File.ReadAllLines(path));
        }
    }

    public class GetCertTests
    {
        [Fact]
        public void GetCertTakesOnlyValidCertificatesOfAcceptedIssuers()
        {
            string folder = TestFiles.NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder); // Mono's private CurrentUser stores
            // Sets up a minimal openssl ca: index.txt records the issued certificates, serial
            // starts at 01 and advances with each certificate, and the policy requires only a
            // common name.
            File.WriteAllText(Path.Combine(folder, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nserial=serial\nnew_certs_dir=.\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
            File.WriteAllText(Path.Combine(folder, "index.txt"), "");
            File.WriteAllText(Path.Combine(folder, "serial"), "01\n");
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The store starts empty, so this first null means there is no certificate at all.
            Assert.Null(FrmTokenExport.getCert());

            store.Add(MakeCertificate(folder, "certSIGN Expired CA", -3, -2));
            Assert.Null(FrmTokenExport.getCert());

            var other = MakeCertificate(folder, "Other CA", -1, 1);
            store.Add(other);
            Assert.Null(FrmTokenExport.getCert());
            // Passing true makes getCert take the valid certificate even though the default call
            // rejects its issuer.
            Assert.Equal(other.Thumbprint, FrmTokenExport.getCert(true)?.Thumbprint);

            var accepted = MakeCertificate(folder, "certSIGN Test CA", -1, 1);
            store.Add(accepted);
            Assert.Equal(accepted.Thumbprint, FrmTokenExport.getCert()?.Thumbprint);
            store.Close();
        }

        static X509Certificate2 MakeCertificate(string folder, string issuer, int fromDays, int toDays)
        {
            // For example, fromDays -3 gives a time three days ago in openssl's YYYYMMDDHHMMSSZ
            // form.
            string Date(int days) => DateTime.UtcNow.AddDays(days).ToString("yyyyMMddHHmmss") + "Z";
            TestFiles.Run("openssl", $"req -new -newkey rsa:2048 -nodes -keyout key.pem -subj \"/CN={issuer}\" -out request.pem", folder);
            // Explicit start and end dates let a certificate be made already expired, and
            // -selfsign makes its issuer equal to its subject.
            TestFiles.Run("openssl", $"ca -batch -config ca.cnf -selfsign -keyfile key.pem -in request.pem -startdate {Date(fromDays)} -enddate {Date(toDays)} -notext -out certificate.pem", folder);
            return new X509Certificate2(Path.Combine(folder, "certificate.pem"));
        }
    }
}
