/*
 * Reads and writes the setup's ini settings. load parses the file into a key map, turns the View
 * entry into a TormeraViewType and each other key into a string or a 0/1 flag, then publishes the
 * result as the static Instance. saveConfigFile writes the same keys back under a [Setup] header,
 * which load skips because that line has no '='. The view is always written by name, so a file
 * that held a view number holds its name after a save.
 */
using ManagedInterfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoltaTix
{
    /// <summary>
    /// The setup's configuration, an ini file of Key=Value lines (SoltaTix.ini beside the exe). View holds a view's
    /// name, or its number as older setups wrote it.
    /// </summary>
    public class ConfigFile
    {
        public static ConfigFile Instance { get; private set; }

        /// <summary>
        /// Stays Undefined when View is absent, or when its text is neither a number nor one of the
        /// enum's names.
        /// </summary>
        public TormeraViewType TormeraView { get; private set; } = TormeraViewType.Undefined;
        public bool IsVelmeDexPartner { get; private set; }
        public string PartnerId { get; private set; } = string.Empty;
        public string AffiliateId { get; private set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string License { get; private set; } = string.Empty;
        public bool IsFreeForAccount { get; private set; }
        public bool IsProductActivationDialogNeeded { get; private set; }
        public bool AskNameAtProductActivation { get; private set; }
        public bool LoginAtActivationIsOptional { get; private set; }
        public bool IsUpdateInstallation { get; private set; }
        /// <summary>The language of the last installation; the wizard's choice once it is made.</summary>
        public string Language { get; set; } = string.Empty;

        /// <summary>The view's name as the ini file writes it.</summary>
        public string ViewNameInIniFile => TormeraView.ToString();

        /// <summary>Loads the configuration from that file (defaults where it is missing) as Instance.</summary>
        public static ConfigFile load(string path)
        {
            var config = new ConfigFile();
            // Keys match regardless of case, and a key given twice keeps its last value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int equals = line.IndexOf('=');
                    // Needs a non-empty key before the '=' and skips lines starting with ';';
                    // headers such as [Setup] and blank lines have no '=' and are dropped. For
                    // example, " PartnerId = 42 " stores PartnerId as 42, while "=x" is ignored.
                    if (equals > 0 && !line.StartsWith(";"))
                        values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            string value;
            int viewNumber;
            TormeraViewType viewType;
            if (values.TryGetValue("View", out value))
            {
                // A plain number is the older numeric form and goes through
                // TormeraProducts.getViewType. Otherwise the text must match a name exactly, since
                // this Enum.TryParse overload is case-sensitive.
                if (int.TryParse(value, out viewNumber))
                    config.TormeraView = TormeraProducts.getViewType(viewNumber);
                else if (Enum.TryParse(value, out viewType))
                    config.TormeraView = viewType;
            }
            Func<string, string> text = key => values.TryGetValue(key, out value) ? value : string.Empty;
            // Only a value of exactly 1 is true; 0, yes, true or a missing key all give false.
            Func<string, bool> flag = key => text(key) == "1";
            config.IsVelmeDexPartner = flag("VelmeDexPartner");
            config.PartnerId = text("PartnerId");
            config.AffiliateId = text("AffiliateId");
            config.ProductVersion = text("ProductVersion");
            config.License = text("License");
            config.IsFreeForAccount = flag("FreeForAccount");
            config.IsProductActivationDialogNeeded = flag("ProductActivationDialogNeeded");
            config.AskNameAtProductActivation = flag("AskNameAtProductActivation");
            config.LoginAtActivationIsOptional = flag("LoginAtActivationIsOptional");
            config.IsUpdateInstallation = flag("UpdateInstallation");
            config.Language = text("Language");
            // Each call replaces the shared Instance with the new object.
            return Instance = config;
        }

        /// <summary>Tormera One and the views that install it (same MSI and folder).</summary>
        public bool isTormeraOneProductOrSubproduct()
        {
            switch (TormeraView)
            {
                case TormeraViewType.TormeraOne:
                case TormeraViewType.Radio:
                case TormeraViewType.Movie:
                case TormeraViewType.Music:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Writes the configuration, with the language, in the format load reads; creates the folder.</summary>
        public void saveConfigFile(string path)
        {
            // Flags are written as 1 or 0, which is what load's flag test reads back.
            Func<bool, string> flag = value => value ? "1" : "0";
            // Created first so that writing into a new folder succeeds; an existing folder is left
            // as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[]
            {
                "[Setup]",
                "View=" + ViewNameInIniFile,
                "VelmeDexPartner=" + flag(IsVelmeDexPartner),
                "PartnerId=" + PartnerId,
                "AffiliateId=" + AffiliateId,
                "ProductVersion=" + ProductVersion,
                "License=" + License,
                "FreeForAccount=" + flag(IsFreeForAccount),
                "ProductActivationDialogNeeded=" + flag(IsProductActivationDialogNeeded),
                "AskNameAtProductActivation=" + flag(AskNameAtProductActivation),
                "LoginAtActivationIsOptional=" + flag(LoginAtActivationIsOptional),
                "UpdateInstallation=" + flag(IsUpdateInstallation),
                "Language=" + Language,
            });
        }
    }
}
