using System;
using System.Globalization;

namespace Narzedzia
{
    /// <summary>
    /// Rozszerzenia klasy String
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Zamienia tekst z liczbą całkowitą na Int32; tekst, który nie jest liczbą, daje wyjątek
        /// FormatException, tak aby wywołujący mógł go obsłużyć.
        /// </summary>
        public static Int32 Int2Int(this String Tekst)
        {
            return Int32.Parse(Tekst, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
