namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Wynik wydruku jednej linijki paragonu
    /// </summary>
    public enum EnumWynikLinijki
    {
        /// <summary>
        /// Linijka wydrukowana
        /// </summary>
        Poprawnie = 0,
        /// <summary>
        /// Drukarka nie przyjęła linijki; paragon zostaje anulowany
        /// </summary>
        Blad = 1,
    }
}
