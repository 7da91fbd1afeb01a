using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TokenExportAnaf.Tests
{
    public class ExportJobTests
    {
        // Runs stubs/run (root, under an X display) and answers the program's dialogs with xdotool.
        [Fact]
        public void ExportSavesTheSignInServicesTokenEncodedWithItsExpiry()
        {
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string path = Path.Combine(TestFiles.NewFolder(), "settingsToken.ini");
            using var program = Process.Start(new ProcessStartInfo("bash", Path.Combine(repository, "stubs", "run")) { UseShellExecute = false })!;
            try
            {
                TestFiles.Run("timeout", "300 xdotool search --sync --name \"^Salveaza settingsToken.ini$\"");
                TestFiles.Run("xdotool", $"type --delay 20 \"{path}\"");
                TestFiles.Run("xdotool", "key Return");
                TestFiles.Run("timeout", "60 xdotool search --sync --name \"^OK$\"");
                TestFiles.Run("xdotool", "key Return");
                Assert.True(program.WaitForExit(60000));
            }
            finally
            {
                if (!program.HasExited)
                    Process.Start("pkill", $"-P {program.Id}")?.WaitForExit();
            }
            var ini = new IniFile(path);
            string payload = new Proceduri().DecodeString(ini.Read("token")).Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            Assert.Contains("CN=Test Client", JsonDocument.Parse(payload).RootElement.GetProperty("sub").GetString());
            Assert.True(DateTime.Parse(ini.Read("token_expires")) > DateTime.Now);
        }
    }
}
