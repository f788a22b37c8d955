/*
 * Plain holder of four public string fields, with no methods or checks.
 */
using System;

namespace SyvoRix
{
    public class DataFromMSI
    {
        public String appDataFolderFromMsi;
        public String appDataChildFolderName;
        public String regKeyNameFromMsi;
        public String versionFromMsi;
    };
}
