/*
 * Derives installer branding from a view type, a product generation string and a partner flag. The
 * branding covers header text pieces, brush resource key names, the MSI file name and the default
 * install path. createInstance builds the single shared instance from a config file, and Instance
 * exposes it. The constructor sets defaults first and then overrides them for each view. It then
 * composes ProductName, MsiFileName and DefaultInstallFolder from the results.
 */
using System;
using System.IO;

namespace SoltaTix
{
    public class ViewDependentData
    {
        /// <summary>
        /// Null until createInstance runs; each later call replaces the instance.
        /// </summary>
        public static ViewDependentData Instance
        {
            get; private set;
        }

        /// <summary>
        /// Reads TormeraView and IsVelmeDexPartner from configFile, so a null configFile throws a
        /// NullReferenceException.
        /// </summary>
        public static void createInstance(ConfigFile configFile, string productGeneration)
        {
            Instance = new ViewDependentData(configFile.TormeraView, productGeneration, configFile.IsVelmeDexPartner);
        }

        /// <summary>
        /// Part2 stays empty unless the view's case sets it.
        /// </summary>
        public string ProductName_Part1 { get; private set; } = string.Empty;
        public string ProductName_Part2 { get; private set; } = string.Empty;
        public string ProductName_Part3 { get; private set; } = string.Empty;
        /// <summary>
        /// Set only for the partner branding of TormeraOne; every other view leaves it empty.
        /// </summary>
        public string ProductName_ChooseFolderText { get; private set; } = string.Empty;

        /// <summary>
        /// These hold resource key strings, not brush objects.
        /// </summary>
        public string ProductName_2_BrushResId { get; private set; } = string.Empty;
        public string MainBrushResId { get; private set; } = string.Empty;
        public string ProgressBgBrushResId { get; private set; } = string.Empty;

        public string ProductName { get; private set; } = string.Empty;
        public string MsiFileName { get; private set; } = string.Empty;
        public string DefaultInstallFolder { get; private set; } = string.Empty;

        bool isVelmeDexPartner = false;

        /// <summary>
        /// Only the parameter isVelmeDexPartner is read below; the field copy is not consulted.
        /// </summary>
        public ViewDependentData(ManagedInterfaces.TormeraViewType viewId, string productGeneration, bool isVelmeDexPartner)
        {
            this.isVelmeDexPartner = isVelmeDexPartner;

            // set defaults that apply for Tormera (default)
            ProductName_Part1 = "Tormera";
            // ProductName joins only Part1 and Part2, so Part3 never enters it. Only the Play and
            // OneEdition cases clear Part3.
            ProductName_Part3 = productGeneration;
            
            MainBrushResId = "Brush_installWizard_main_bg_one";
            ProgressBgBrushResId = "Brush_installProgress_main_bg_one";

            // Any enum value without a case keeps Part1 "Tormera", an empty Part2 and an empty
            // header brush key, giving the ProductName "Tormera " with a trailing space.
            switch (viewId)
            {
                case ManagedInterfaces.TormeraViewType.TormeraOne:
                    // The partner build replaces the name and both backgrounds but keeps the
                    // product_one header brush. Because Part2 is empty, ProductName becomes
                    // "VelmeDex COPY Oceans XStream " with a trailing space.
                    if (isVelmeDexPartner)
                    {
                        ProductName_Part1 = "VelmeDex COPY Oceans XStream";
                        ProductName_Part2 = "";
                        ProductName_ChooseFolderText = "VelmeDex COPY Oceans XStream";

                        MainBrushResId = "Brush_installWizard_main_bg_velmedexcopy";
                        ProgressBgBrushResId = "Brush_installProgress_main_bg_velmedexcopy";
                    }
                    else
                    {
                        ProductName_Part2 = "One";
                    }
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_one";
                    break;

                // Play is the only case that changes all three brush keys and also drops the
                // generation.
                case ManagedInterfaces.TormeraViewType.TormeraFreeware:
                    ProductName_Part2 = "Play";
                    ProductName_Part3 = string.Empty;
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_play";
                    MainBrushResId = "Brush_installWizard_main_bg_play";
                    ProgressBgBrushResId = "Brush_installProgress_main_bg_play";
                    break;

                case ManagedInterfaces.TormeraViewType.Radio:
                    ProductName_Part2 = "Radio";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_radio";
                    MainBrushResId = "Brush_installWizard_main_bg_radio";
                    ProgressBgBrushResId = "Brush_installProgress_main_bg_radio";
                    break;
                case ManagedInterfaces.TormeraViewType.Movie:
                    ProductName_Part2 = "Movie";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_movie";
                    MainBrushResId = "Brush_installWizard_main_bg_movie";
                    ProgressBgBrushResId = "Brush_installProgress_main_bg_movie";
                    break;
                case ManagedInterfaces.TormeraViewType.Music:
                    ProductName_Part2 = "Music";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_music";
                    MainBrushResId = "Brush_installWizard_main_bg_music";
                    ProgressBgBrushResId = "Brush_installProgress_main_bg_music";
                    break;
                // MusicRecorder, TVRecorder and the edition views set only text and the header
                // brush, so they keep the default "one" backgrounds.
                case ManagedInterfaces.TormeraViewType.MusicRecorder:
                    ProductName_Part2 = "Music Recorder";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_musicrecorder";
                    break;
                case ManagedInterfaces.TormeraViewType.TVRecorder:
                    ProductName_Part2 = "TV Recorder";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_tvrecorder";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraMusicEdition:
                    ProductName_Part2 = "Music SE";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_musicedition";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraZalneTia:
                    ProductName_Part2 = "ZALNETIA Edition";
                    // ZalneTia and OneEdition share the covermount header brush.
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_covermount";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraRadioEdition:
                    ProductName_Part2 = "Radio SE";
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_radioedition";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraOneEdition:
                    // The generation moves into Part1 and Part3 is cleared. For example,
                    // generation "3" gives Part1 "Tormera One 3" and ProductName "Tormera One 3
                    // SE".
                    ProductName_Part1 = "Tormera One " + productGeneration;
                    ProductName_Part2 = "SE";
                    ProductName_Part3 = string.Empty;
                    ProductName_2_BrushResId = "Brush_installWizard_header_foreground_product_covermount";
                    break;
            }

            // construct complex data

            ProductName = ProductName_Part1 + " " + ProductName_Part2;

            // TormeraOne, Radio, Movie, Music and any unlisted view fall to the default branch.
            // There the partner flag picks the MSI name for all of them, not only for TormeraOne,
            // unlike the branding switch above.
            switch (viewId)
            {
                case ManagedInterfaces.TormeraViewType.MusicRecorder:
                    MsiFileName = "Setup_MusicRecorder.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TVRecorder:
                    MsiFileName = "Setup_TVRecorder.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraMusicEdition:
                    MsiFileName = "Setup_MusicEdition.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraZalneTia:
                    MsiFileName = "Setup_TormeraZalneTia.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraRadioEdition:
                    MsiFileName = "Setup_RadioEdition.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraOneEdition:
                    MsiFileName = "Setup_TormeraOneEdition.msi";
                    break;
                case ManagedInterfaces.TormeraViewType.TormeraFreeware:
                    MsiFileName = "Setup_TormeraPlay.msi";
                    break;
                default:
                    MsiFileName = isVelmeDexPartner ? "Setup_VelmeDex.msi" : "Setup_Tormera.msi";
                    break;
            }


            // The relative folder is appended to the Program Files path that Windows reports for
            // this process. For example, Music with generation "3" gives Program
            // Files\Tormera\Tormera 3.
            DefaultInstallFolder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), getDefaultInstallationFolder(viewId, productGeneration));
        }

        /// <summary>
        /// Uses the same view cases as the MSI switch, but the partner flag plays no part, so
        /// partner builds install under the default Tormera folder.
        /// </summary>
        static string getDefaultInstallationFolder(ManagedInterfaces.TormeraViewType viewId, string productGeneration)
        {
            switch (viewId)
            {
                case ManagedInterfaces.TormeraViewType.MusicRecorder:
                    return "Tormera\\MusicRecorder " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TVRecorder:
                    return "Tormera\\TVRecorder " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TormeraMusicEdition:
                    return "Tormera\\MusicEdition " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TormeraZalneTia:
                    return "Tormera\\ZalneTia " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TormeraRadioEdition:
                    return "Tormera\\RadioEdition " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TormeraOneEdition:
                    return "Tormera\\TormeraOneEdition " + productGeneration;
                case ManagedInterfaces.TormeraViewType.TormeraFreeware:
                    // Play is the only folder without the generation, so installs of different
                    // generations share one path.
                    return "Tormera\\TormeraPlay";
                default:
                    return  "Tormera\\Tormera " + productGeneration;
            }
        }
    }
}
