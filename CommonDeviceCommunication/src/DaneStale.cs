using System;

namespace Narzedzia
{
    /// <summary>
    /// Stałe znaki używane w komendach urządzeń
    /// </summary>
    public static class DaneStale
    {
        /// <summary>
        /// Znak ESC, otwiera i zamyka ramkę komendy drukarki
        /// </summary>
        public const Char ESC = (Char)27;
        /// <summary>
        /// Znak końca linii (CR) rozdzielający pola tekstowe komendy drukarki
        /// </summary>
        public const String ENTER = "\r";
    }
}
