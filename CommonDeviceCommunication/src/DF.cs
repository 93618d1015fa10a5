using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Klasa bazowa drukarek fiskalnych: wykonuje rozkaz przez kolejne kroki (nagłówek, linijki,
    /// podsumowanie …), które sterownik konkretnej drukarki nadpisuje.
    /// </summary>
    public abstract class DF
    {
        private static readonly Logger Log = LogManager.GetLogger("FiscalPrinterLogger");

        /// <summary>
        /// Wywoływane po wydrukowaniu kopii dokumentu lub wydruku niefiskalnego
        /// </summary>
        public EventHandler<bool> OnFiscalDocumentCopyPrinted;
        /// <summary>
        /// Komunikat drukarki dla użytkownika; tekst komunikatu jest nadawcą
        /// </summary>
        public EventHandler OnKomunikatDrukarki;

        /// <summary>
        /// Wykonywany rozkaz
        /// </summary>
        public RozkazDF DaneParagonu { get; set; }
        /// <summary>
        /// Opis błędu ostatniego rozkazu
        /// </summary>
        public String KomunikatBledu { get; set; } = String.Empty;
        /// <summary>
        /// Kod błędu zgłoszony przez drukarkę; 0 oznacza brak błędu
        /// </summary>
        public Int32 BladWykonaniaRozkazu { get; set; }
        /// <summary>
        /// Numer ostatniego wydrukowanego paragonu
        /// </summary>
        public Int64 NumerParagonu { get; set; }
        public String KodKontrolnyParagonu { get; set; }
        public String NumerUnikatowy { get; set; }
        public String TypDrukarki { get; set; }
        public String WersjaDrukarki { get; set; } = String.Empty;
        /// <summary>
        /// Parametry łącza podane w UstawKomunikacje
        /// </summary>
        public String Komunikacja { get; set; }
        public Byte NumerZwolnionejStawkiVAT { get; set; }
        /// <summary>
        /// Wczytane stawki VAT; według nich StawkaVAT podaje symbol stawki linijki
        /// </summary>
        public List<OpisStawkiVAT> StawkiVAT { get; set; } = new List<OpisStawkiVAT>();

        public abstract String NazwaDrukarki();
        public abstract void UstawKomunikacje(String Parametry, Byte pNumerZwolnionejStawkiVAT);
        public abstract Boolean OdczytajStatusSzybko();
        public abstract String OdczytajInformacje();
        public abstract Boolean KopiaPamieci();
        public abstract Boolean RaportDobowy();
        public abstract Boolean OtwarcieSzuflady();
        public abstract Boolean WydrukujZamowienie();
        public abstract Boolean WydrukujDokumentNiefiskalny(List<String> wejscie);
        public abstract void WyslanieDoWyswietlacza(String TekstDoWyslania);

        protected abstract Boolean WydrukujNaglowekParagonu();
        /// <summary>
        /// Drukuje linijkę NumerLinijki rozkazu; NumerLinijkiParagonu liczy linijki przyjęte przez
        /// drukarkę
        /// </summary>
        protected abstract EnumWynikLinijki WydrukujLinijkeParagonu(Int32 NumerLinijki, ref Int32 NumerLinijkiParagonu);
        protected abstract Boolean WydrukujPodsumowanieParagonu();
        protected abstract void AnulujParagon();
        protected abstract Boolean WydrukujNaglowekFaktury();
        protected abstract Boolean WydrukujLinijkeFaktury(Int32 NumerLinijki);
        protected abstract Boolean WydrukujPodsumowanieFaktury();
        protected abstract Boolean RaportKoncaZmiany();
        protected abstract Boolean RaportOkresowy(DateTime OdDnia, DateTime DoDnia);
        protected abstract Boolean WyslanieStawekVAT();

        /// <summary>
        /// Ustawia zegar drukarki; drukarka bez tej funkcji zgłasza błąd
        /// </summary>
        protected virtual Boolean UstawZegar(DateTime Czas)
        {
            KomunikatBledu = "Drukarka " + NazwaDrukarki() + " nie ustawia zegara";
            return false;
        }

        /// <summary>
        /// Sprawdza po wysłaniu rozkazu, czy drukarka go wykonała, i odczytuje numer wydrukowanego
        /// dokumentu. Drukarka, która nie zgłasza wyniku, uznaje rozkaz za wykonany.
        /// </summary>
        protected virtual Boolean OdczytajWynikDokumentu()
        {
            return true;
        }

        /// <summary>
        /// Wykonuje rozkaz: wynik zostaje w KomunikatBledu, BladWykonaniaRozkazu, numerach rozkazu i
        /// w jego polu Wynik; zdarzenie OnStatusParagonuChanged rozkazu dostaje WyslanoDoDruku przed
        /// drukiem paragonu lub faktury, a na końcu WykonaniePoprawne albo BladWykonania. Numery
        /// wydrukowanego paragonu lub faktury zgłasza zdarzeniami rozkazu FiscalPrinterLoop, po
        /// rozkazie, dla każdej drukarki.
        /// </summary>
        public virtual Boolean WykonajRozkaz(RozkazDF rozkaz)
        {
            DaneParagonu = rozkaz;
            KomunikatBledu = String.Empty;
            BladWykonaniaRozkazu = 0;
            Boolean Wynik = false;
            try
            {
                switch (rozkaz.Rozkaz)
                {
                    case EnumRodzajOperacji.Paragon:
                        rozkaz.OnStatusParagonuChanged?.Invoke(rozkaz, EnumStatusParagonu.WyslanoDoDruku);
                        Wynik = DrukujParagon();
                        break;
                    case EnumRodzajOperacji.Faktura:
                        rozkaz.OnStatusParagonuChanged?.Invoke(rozkaz, EnumStatusParagonu.WyslanoDoDruku);
                        Wynik = DrukujFakture();
                        break;
                    case EnumRodzajOperacji.WydrukNiefiskalny:
                    case EnumRodzajOperacji.WydrukNiefiskalnyKod:
                        Wynik = WydrukujDokumentNiefiskalny(rozkaz.LinijkiNiefiskalne);
                        break;
                    case EnumRodzajOperacji.KopiaPamieci:
                        Wynik = KopiaPamieci();
                        break;
                    case EnumRodzajOperacji.RaportDobowy:
                        Wynik = RaportDobowy();
                        break;
                    case EnumRodzajOperacji.RaportOkresowy:
                        Wynik = RaportOkresowy(rozkaz.DataOd, rozkaz.DataDo);
                        break;
                    case EnumRodzajOperacji.RaportKoncaZmiany:
                        Wynik = RaportKoncaZmiany();
                        break;
                    case EnumRodzajOperacji.OtwarcieSzuflady:
                        Wynik = OtwarcieSzuflady();
                        break;
                    case EnumRodzajOperacji.UstawienieZegara:
                        Wynik = UstawZegar(rozkaz.DataWystawienia == default ? DateTime.Now : rozkaz.DataWystawienia);
                        break;
                    case EnumRodzajOperacji.WyslanieStawekVAT:
                        Wynik = WyslanieStawekVAT();
                        break;
                    case EnumRodzajOperacji.Zamowienie:
                        Wynik = WydrukujZamowienie();
                        break;
                    default:
                        Wynik = OdczytajStatusSzybko();
                        break;
                }
                if (Wynik && rozkaz.Rozkaz != EnumRodzajOperacji.Status)
                {
                    Wynik = OdczytajWynikDokumentu();
                }
            }
            catch (Exception bt)
            {
                KomunikatBledu = bt.Message;
                Wynik = false;
            }

            if (Wynik)
            {
                if (rozkaz.Rozkaz == EnumRodzajOperacji.KopiaPamieci || rozkaz.Rozkaz == EnumRodzajOperacji.WydrukNiefiskalny || rozkaz.Rozkaz == EnumRodzajOperacji.WydrukNiefiskalnyKod)
                {
                    OnFiscalDocumentCopyPrinted?.Invoke(this, true);
                }
                rozkaz.Wynik = "OK";
            }
            else
            {
                if (String.IsNullOrEmpty(KomunikatBledu))
                {
                    KomunikatBledu = "Błąd wykonania rozkazu " + rozkaz.Rozkaz;
                }
                WyslijKomunikatBledu(KomunikatBledu);
                rozkaz.Wynik = KomunikatBledu;
            }
            rozkaz.OnStatusParagonuChanged?.Invoke(rozkaz, Wynik ? EnumStatusParagonu.WykonaniePoprawne : EnumStatusParagonu.BladWykonania);
            return Wynik;
        }

        /// <summary>
        /// Nagłówek, linijki i podsumowanie paragonu; linijka nieprzyjęta przez drukarkę anuluje
        /// paragon
        /// </summary>
        private Boolean DrukujParagon()
        {
            if (!WydrukujNaglowekParagonu())
            {
                return false;
            }
            Int32 NumerLinijkiParagonu = 0;
            try
            {
                for (Int32 i = 0; i < DaneParagonu.Linijki.Count; i++)
                {
                    if (WydrukujLinijkeParagonu(i, ref NumerLinijkiParagonu) != EnumWynikLinijki.Poprawnie)
                    {
                        AnulujParagon();
                        return false;
                    }
                }
            }
            catch
            {
                AnulujParagon();
                throw;
            }
            return WydrukujPodsumowanieParagonu();
        }

        private Boolean DrukujFakture()
        {
            if (!WydrukujNaglowekFaktury())
            {
                return false;
            }
            try
            {
                for (Int32 i = 0; i < DaneParagonu.Linijki.Count; i++)
                {
                    if (!WydrukujLinijkeFaktury(i))
                    {
                        AnulujParagon();
                        return false;
                    }
                }
            }
            catch
            {
                AnulujParagon();
                throw;
            }
            return WydrukujPodsumowanieFaktury();
        }

        /// <summary>
        /// Tekst obcięty do podanej długości; null daje pusty tekst
        /// </summary>
        protected String StringNieDluzszyNiz(String Tekst, Int32 Dlugosc)
        {
            Tekst = Tekst ?? String.Empty;
            return Tekst.Length > Dlugosc ? Tekst.Substring(0, Dlugosc) : Tekst;
        }

        /// <summary>
        /// Liczba z kropką dziesiętną i podaną liczbą miejsc po przecinku, np. 12.5 → "12.50"
        /// </summary>
        protected String KonwersjaDecimal(Decimal Liczba, Int32 MiejscaPoPrzecinku = 2)
        {
            return Decimal.Round(Liczba, MiejscaPoPrzecinku, MidpointRounding.AwayFromZero).ToString("F" + MiejscaPoPrzecinku, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Symbol wczytanej stawki VAT o danym procencie (stawka niezwolniona ma pierwszeństwo
        /// przed zwolnioną o tym samym procencie); 100 oznacza stawkę zwolnioną, jak w drukarce.
        /// Procent, którego nie ma wśród stawek, daje wyjątek, bo linijki nie można wydrukować.
        /// </summary>
        protected Char StawkaVAT(Decimal Procent)
        {
            OpisStawkiVAT Opis = StawkiVAT.Where(s => (s.VAT_Procent == Procent || (s.VAT_CzyZwolniona && Procent == 100)) && !String.IsNullOrEmpty(s.VAT_Symbol))
                                          .OrderBy(s => s.VAT_CzyZwolniona)
                                          .FirstOrDefault();
            if (Opis == null)
            {
                throw new ArgumentException("Brak wczytanej stawki VAT " + Procent.ToString(CultureInfo.InvariantCulture) + "%");
            }
            return Opis.VAT_Symbol[0];
        }

        /// <summary>
        /// Suma wartości linijek rozkazu
        /// </summary>
        protected Decimal SumaDokumentu()
        {
            return DaneParagonu.Linijki.Sum(l => l.Wartosc);
        }

        protected void ZapiszDoLogu(String Tekst)
        {
            Log.Info(NazwaDrukarki() + ": " + Tekst);
        }

        /// <summary>
        /// Zapamiętuje komunikat jako opis błędu, zapisuje go do logu i przekazuje słuchaczom
        /// OnKomunikatDrukarki
        /// </summary>
        protected void WyslijKomunikatBledu(String Komunikat)
        {
            KomunikatBledu = Komunikat;
            ZapiszDoLogu(Komunikat);
            OnKomunikatDrukarki?.Invoke(Komunikat, EventArgs.Empty);
        }
    }
}
