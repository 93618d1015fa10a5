namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Rodzaj operacji wykonywanej przez drukarkę fiskalną. Wartość przychodzi w polu "Rozkaz"
    /// polecenia z zaplecza; polecenia aplikacji niosą:
    /// paragon – Paragon (1), kopia paragonu – KopiaPamieci (5), rachunek i faktura – Faktura (2),
    /// kopia faktury – KopiaPamieci (5), raport dobowy – RaportDobowy (6), raport okresowy
    /// (PrintCustomFiscalReportCommand, daty w DataOd/DataDo) – RaportOkresowy (7), ustawienie zegara
    /// (SetFiscalPrinterHoursCommand, czas w DataWystawienia) – UstawienieZegara (10), otwarcie
    /// szuflady (OpenMoneyBoxCommand) – OtwarcieSzuflady (9).
    /// </summary>
    public enum EnumRodzajOperacji
    {
        /// <summary>
        /// Odczyt statusu drukarki
        /// </summary>
        Status = 0,
        /// <summary>
        /// Paragon fiskalny
        /// </summary>
        Paragon = 1,
        /// <summary>
        /// Paragon fiskalny (nazwa używana przez aplikację)
        /// </summary>
        FiscalReceipt = Paragon,
        /// <summary>
        /// Faktura
        /// </summary>
        Faktura = 2,
        /// <summary>
        /// Wydruk niefiskalny (linie z LinijkiNiefiskalne)
        /// </summary>
        WydrukNiefiskalny = 3,
        /// <summary>
        /// Wydruk niefiskalny z kodem
        /// </summary>
        WydrukNiefiskalnyKod = 4,
        /// <summary>
        /// Kopia ostatniego dokumentu z pamięci drukarki
        /// </summary>
        KopiaPamieci = 5,
        /// <summary>
        /// Kopia dokumentu fiskalnego (nazwa używana przez aplikację)
        /// </summary>
        FiscalDocumentCopy = KopiaPamieci,
        /// <summary>
        /// Raport fiskalny dobowy
        /// </summary>
        RaportDobowy = 6,
        /// <summary>
        /// Raport fiskalny okresowy od DataOd do DataDo
        /// </summary>
        RaportOkresowy = 7,
        /// <summary>
        /// Raport końca zmiany
        /// </summary>
        RaportKoncaZmiany = 8,
        /// <summary>
        /// Otwarcie szuflady
        /// </summary>
        OtwarcieSzuflady = 9,
        /// <summary>
        /// Ustawienie zegara drukarki na DataWystawienia (lub bieżący czas, gdy nie podano)
        /// </summary>
        UstawienieZegara = 10,
        /// <summary>
        /// Wysłanie do drukarki wczytanych stawek VAT
        /// </summary>
        WyslanieStawekVAT = 11,
        /// <summary>
        /// Wydruk zamówienia (linijki rozkazu jako wydruk niefiskalny)
        /// </summary>
        Zamowienie = 12,
    }
}
