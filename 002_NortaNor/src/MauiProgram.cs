using System.Globalization;

namespace NortaNor
{
    public static class MauiProgram
    {
        private static CultureInfo _programCulture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Sets the culture of the whole program, threads started later included.
        /// </summary>
        public static void ChangeProgramCulture(CultureInfo cultureInfo)
        {
            _programCulture = cultureInfo;
            CultureInfo.CurrentCulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        }

        public static CultureInfo GetProgramCulture()
        {
            return _programCulture;
        }
    }
}
