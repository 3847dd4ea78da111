using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelfCTRL.Services
{
    /// <summary>
    /// Offline activation: activation.key, beside settings.json, holds a base64 ECDSA P-256 /
    /// SHA-256 signature of this machine's name. Only the public half of the signing key is here,
    /// so no file can be made valid from this code.
    /// </summary>
    public static class Activation
    {
        public enum CheckResult
        {
            Valid,
            MissingFile,
            InvalidForMachine
        }

        private const string PublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4YetVxgjvhoCpBtC4HiZVqkp2Yc8wY59hDwMwk57w2dq8lI2Ek6LFQZAvT/4g5KdAgdZGdtYZRr1iAKWmI1Zbg==";

        private static string KeyPath => Path.Combine(SettingsStore.Folder, "activation.key");

        public static CheckResult CheckActivation()
        {
            if (!File.Exists(KeyPath)) return CheckResult.MissingFile;
            // An unreadable file or one that is not base64 fails the same way as a wrong signature.
            try
            {
                byte[] signature = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
                return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Environment.MachineName), signature, HashAlgorithmName.SHA256)
                    ? CheckResult.Valid
                    : CheckResult.InvalidForMachine;
            }
            catch (Exception)
            {
                return CheckResult.InvalidForMachine;
            }
        }

        public static string GetUserMessage(CheckResult result) => result switch
        {
            CheckResult.MissingFile =>
                "Aucune activation trouvée. Place ton fichier activation.key dans :\n" + SettingsStore.Folder,
            CheckResult.InvalidForMachine =>
                $"Le fichier activation.key n'est pas valide pour cette machine ({Environment.MachineName}). " +
                "Remplace-le par celui émis pour ce nom de machine, dans :\n" + SettingsStore.Folder,
            _ => ""
        };
    }
}
