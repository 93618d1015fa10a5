namespace ApplicationCommon.Translations
{
    /// <summary>
    /// The texts of the program. A member's name is the IdentityName its translations are stored
    /// under; the numbered members keep the numbers of their texts.
    /// </summary>
    public enum Translations
    {
        AnErrorOccurred,
        Brak_skonfigurowanego_połączenia_z_urządzeniem,
        ErrorCheckingConfiguration,
        ErrorWhileRestartingFiscalPrinter,
        LoginButton,
        LoginInputEmail,
        LogintoStarter,
        NewTab,
        NieMoznaOtworzycSkarbonki,
        NoInternetConnectionBaseUrlBody,
        NoInternetConnectionModalTitle,
        PasswordInput,
        PrzychodniePowinnyBycWydrukowane,
        RestartingFiscalPrinter,
        SkarbonkaOtwarta,
        SomethingWentWrong,
        StarterCredentialsUnvalidFromRecepcion,
        StarterPasswordIncorrect,
        StartingTomororo,
        Successout,
        UpdateConfiguration,
        ZrzuconoPrzychodDnia,
        _354_Anuluj = 354,
        _1551_Strona_X_drukowana = 1551,
        _1552_Strona_X_wysłana_do_drukarki = 1552,
        _1553_Zakończyłem_proces_wysyłania_wydruku = 1553,
        _2649_Zmiana_zostanie_zatwierdzona_za_X_sekund = 2649,
    }
}
