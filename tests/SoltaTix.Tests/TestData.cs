/*
 * Makes the files the tests need by running outside tools (openssl, osslsigncode and wixl) through
 * Fresh.Run, and asserts that each exits with 0. NewFolder gives each caller its own temporary
 * folder. Built resolves files copied beside the test assembly. Sign and BuildMsi write their
 * working files into the target's folder and delete them afterwards.
 */
using System;
using System.IO;
using Xunit;

/// <summary>Files the tests make: folders, certificates, Authenticode signatures and MSI packages.</summary>
public static class TestData
{
    /// <summary>
    /// The subject in the form openssl -subj expects.
    /// </summary>
    public const string TormeraSubject = "/C=DE/ST=Example State/L=Example City/O=Tormera AG/OU=Digital ID Class 3 - Microsoft Software Validation v2/CN=Tormera AG";
    /// <summary>
    /// The same subject as an RDN string, with ST written as S, which is the form
    /// verifyEmbeddedSignature is given to compare against.
    /// </summary>
    public const string TormeraRdn = "C=DE, S=Example State, L=Example City, O=Tormera AG, OU=Digital ID Class 3 - Microsoft Software Validation v2, CN=Tormera AG";

    public static string NewFolder()
    {
        // The GUID in "N" form is 32 hex digits without hyphens, so folder names never clash
        // between tests.
        string folder = Path.Combine(Path.GetTempPath(), "soltatix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Built(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    static void run(string folder, string file, string arguments)
    {
        // The message names the program and its arguments, so a failing tool is visible in the
        // test output.
        Assert.True(Fresh.Run(folder, file, arguments) == 0, file + " " + arguments);
    }

    /// <summary>Signs the PE file in place with a new self-signed certificate of that subject.</summary>
    public static void Sign(string file, string subject)
    {
        string folder = Path.GetDirectoryName(file);
        // A new unencrypted RSA key and a self-signed certificate with the given subject, valid
        // for two days.
        run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout sign.key -out sign.crt -subj \"" + subject + "\"");
        run(folder, "osslsigncode", "sign -certs sign.crt -key sign.key -in \"" + file + "\" -out signed.tmp");
        // Overwrites the original with the signed copy, so the caller's path stays the same.
        File.Copy(Path.Combine(folder, "signed.tmp"), file, true);
        foreach (var temporary in new[] { "sign.key", "sign.crt", "signed.tmp" })
            File.Delete(Path.Combine(folder, temporary));
    }

    /// <summary>
    /// Builds with wixl an MSI whose Property table names the app-data folder and registry key, and that installs
    /// the given files from the folder into INSTALLDIR.
    /// </summary>
    public static string BuildMsi(string folder, string msiName, params string[] files)
    {
        string components = "", features = "";
        for (int i = 0; i < files.Length; i++)
        {
            // With two files, this yields components C0/F0 and C1/F1 and refs to C0 and C1 in the
            // feature. Sources are relative, so wixl must run in the folder.
            components += string.Format("<Component Id=\"C{0}\" Guid=\"*\"><File Id=\"F{0}\" Source=\"{1}\"/></Component>", i, files[i]);
            features += string.Format("<ComponentRef Id=\"C{0}\"/>", i);
        }
        File.WriteAllText(Path.Combine(folder, "product.wxs"),
            "<?xml version=\"1.0\"?><Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">" +
            "<Product Id=\"*\" Name=\"Tormera\" Language=\"1033\" Version=\"24.1.0\" Manufacturer=\"Tormera AG\" UpgradeCode=\"6C0AB1D4-0F1E-4B3A-9E3A-2B1B5A3F7C10\">" +
            "<Package InstallerVersion=\"200\" Compressed=\"yes\"/><Media Id=\"1\" Cabinet=\"product.cab\" EmbedCab=\"yes\"/>" +
            "<Property Id=\"AppDataFolderName\" Value=\"Tormera\\Tormera 2024\"/><Property Id=\"RegistryKeyName\" Value=\"Tormera\\Tormera 2024\"/>" +
            "<Directory Id=\"TARGETDIR\" Name=\"SourceDir\"><Directory Id=\"ProgramFilesFolder\"><Directory Id=\"TormeraFolder\" Name=\"Tormera\">" +
            "<Directory Id=\"INSTALLDIR\" Name=\"Tormera 2024\">" + components + "</Directory></Directory></Directory></Directory>" +
            "<Feature Id=\"All\" Level=\"1\">" + features + "</Feature></Product></Wix>");
        // Running in the folder lets the relative Source names and product.wxs resolve, and puts
        // the MSI there.
        run(folder, "wixl", "-o \"" + msiName + "\" product.wxs");
        File.Delete(Path.Combine(folder, "product.wxs"));
        return Path.Combine(folder, msiName);
    }
}
