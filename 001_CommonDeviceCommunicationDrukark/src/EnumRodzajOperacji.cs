namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Rodzaj operacji wykonywanej przez drukarkę fiskalną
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
        /// Wydruk niefiskalny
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
    }
}
