/*
 * Checks Activation against key files placed in the empty application-data folder that
 * AppDataFolder gives each test: with no file the result is MissingFile, and with contents that
 * never verify it is InvalidForMachine.
 */
using System;
using System.IO;
using SelfCTRL.Services;
using Xunit;

namespace SelfCTRL.Tests
{
    public class ActivationTests : AppDataFolder
    {
        [Fact]
        public void NoFileIsReportedWithWhereItGoes()
        {
            var check = Activation.CheckActivation();

            Assert.Equal(Activation.CheckResult.MissingFile, check);
            // SettingsStore.Folder resolves under Root here, so it equals AppFolder, and the
            // message must name it.
            Assert.Contains(AppFolder, Activation.GetUserMessage(check));
        }

        [Theory]
        [InlineData("not base64 at all")]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
        public void AFileThatIsNoSignatureOfThisMachineIsInvalid(string content)
        {
            Directory.CreateDirectory(AppFolder);
            // Both contents end as InvalidForMachine, whether the base64 decoding throws into the
            // catch or VerifyData returns false.
            File.WriteAllText(Path.Combine(AppFolder, "activation.key"), content);

            var check = Activation.CheckActivation();

            Assert.Equal(Activation.CheckResult.InvalidForMachine, check);
            Assert.Contains(Environment.MachineName, Activation.GetUserMessage(check));
        }
    }
}
