using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TokenExportAnaf.Tests
{
    public class ExportJobTests
    {
        // Runs stubs/run (root, under an X display) and answers the program's dialogs with xdotool.
        // The stand-in is held while the program waits on it: the window's animation must go on.
        [Fact]
        public void ExportSavesTheSignInServicesTokenEncodedWithItsExpiry()
        {
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string path = Path.Combine(TestFiles.NewFolder(), "settingsToken.ini");
            using var program = Process.Start(new ProcessStartInfo("bash", Path.Combine(repository, "stubs", "run")) { UseShellExecute = false })!;
            string stub = "";
            try
            {
                // Polls for up to 1200 rounds of 0.1 s until the child running AnafOAuth.dll
                // exists and its namespace's /proc table lists a socket listening on port 443 (hex
                // 01BB, state 0A). The trailing sleep makes the shell exit 0 when pgrep finds
                // nothing, so Run does not fail.
                for (int i = 0; i < 1200 && (stub == "" || !File.ReadAllText($"/proc/{stub}/net/tcp").Contains(":01BB 00000000:0000 0A")); i++)
                    stub = TestFiles.Run("sh", $"-c \"pgrep -P {program.Id} -f AnafOAuth.dll; sleep 0.1\"").Trim();
                TestFiles.Run("kill", $"-STOP {stub}");
                var frames = new HashSet<string>();
                for (int i = 0; i < 12; i++, Thread.Sleep(100))
                    frames.Add(WaitForWindow("Se proceseaza tokenul", 60));
                TestFiles.Run("kill", $"-CONT {stub}");
                Assert.True(frames.Count > 1, "The window stood still while the sign-in service was slow.");
                WaitForWindow("^Salveaza settingsToken.ini$", 300);
                TestFiles.Run("xdotool", $"type --delay 20 \"{path}\"");
                TestFiles.Run("xdotool", "key Return");
                WaitForWindow("^OK$", 60);
                TestFiles.Run("xdotool", "key Return");
                Assert.True(program.WaitForExit(60000));
            }
            finally
            {
                if (stub != "")
                    Process.Start("kill", $"-CONT {stub}")?.WaitForExit();
                if (!program.HasExited)
                    Process.Start("pkill", $"-P {program.Id}")?.WaitForExit();
            }
            var ini = new IniFile(path);
            string payload = new Proceduri().DecodeString(ini.Read("token")).Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops padding. A 10-character payload gets (4 - 2) % 4 = 2 '=' signs, and
            // a 12-character one gets none.
            payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            Assert.Contains("CN=Test Client", JsonDocument.Parse(payload).RootElement.GetProperty("sub").GetString());
            Assert.True(DateTime.Parse(ini.Read("token_expires")) > DateTime.Now);
        }

        // Gives the name of the window whose name matches; xdotool search fails with BadWindow when a window goes while it looks.
        static string WaitForWindow(string name, int seconds) =>
            TestFiles.Run("timeout", $"{seconds} sh -c \"until xdotool search --name '{name}' getwindowname 2>/dev/null; do sleep 0.1; done\"");
    }
}
