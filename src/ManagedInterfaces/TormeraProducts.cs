using ManagedInterfaces;
using System;

namespace ManagedInterfaces
{
    public class TormeraProducts
    {
        public static TormeraViewType getViewType(int value)
        {
            // Any value below the old TormeraOne value maps to TormeraOne, including negatives.
            if (value < ((int)OLD_TormeraViewType.TormeraOne))    // negative numbers = 'first time' installs (no tormera view chosen yet)
                return TormeraViewType.TormeraOne;

            else if (value < 1000)    // old productType entries are below 1000
            {
                switch ((OLD_TormeraViewType)value)
                {
                    case OLD_TormeraViewType.TormeraOne: return TormeraViewType.TormeraOne;
                    case OLD_TormeraViewType.Radio: return TormeraViewType.Radio;
                    case OLD_TormeraViewType.Movie: return TormeraViewType.Movie;
                    case OLD_TormeraViewType.Music: return TormeraViewType.Music;
                    case OLD_TormeraViewType.MusicRecorder: return TormeraViewType.MusicRecorder;
                    case OLD_TormeraViewType.TVRecorder: return TormeraViewType.TVRecorder;

                    case OLD_TormeraViewType.TormeraMusictube: return TormeraViewType.TormeraMusicEdition;
                    case OLD_TormeraViewType.TormeraZalneTia: return TormeraViewType.TormeraZalneTia;

                    case OLD_TormeraViewType.TormeraRadioEdition: return TormeraViewType.TormeraRadioEdition;
                    case OLD_TormeraViewType.TormeraOneEdition: return TormeraViewType.TormeraOneEdition;

                    // Unlisted old values below 1000 fall back to TormeraOne, not UNKNOWN.
                    default: return TormeraViewType.TormeraOne;
                }                
            }
            else
            {
                // Values of 1000 and above are new-style enum values; undefined ones map to
                // UNKNOWN.
                return (Enum.IsDefined(typeof(TormeraViewType), value)) ? ((TormeraViewType)value) : TormeraViewType.UNKNOWN;
            }
        }
    }
}
