using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Pętla drukarki fiskalnej: na własnym wątku wykonuje rozkazy z MagazynKolejkiRozkazow na
    /// swojej drukarce, jeden po drugim, a gdy kolejka jest pusta, co OdstepSprawdzaniaStatusu
    /// sprawdza status drukarki. Wszystkie zdarzenia są wywoływane na wątku pętli.
    /// </summary>
    public class FiscalPrinterLoop : DeviceCommunicationLoopBase
    {
        public class OnCommandCompletionEventArgs : EventArgs
        {
            public bool IsSuccess { get; set; }
            public RozkazDF RozkazDF { get; set; }
        }

        public class OnFiscalBillPrintErrorEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        private static FiscalPrinterLoop _instance;

        /// <summary>
        /// Działająca pętla albo null
        /// </summary>
        public static FiscalPrinterLoop Instance => _instance;

        /// <summary>
        /// Rozkaz wykonany (IsSuccess) albo zakończony błędem
        /// </summary>
        public event EventHandler<OnCommandCompletionEventArgs> _OnCommandCompletion;
        /// <summary>
        /// Paragon lub faktura nie zostały wydrukowane; Message to komunikat drukarki
        /// </summary>
        public event EventHandler<OnFiscalBillPrintErrorEventArgs> _onFiscalBillPrintError;
        /// <summary>
        /// Komunikat drukarki; tekst komunikatu jest nadawcą
        /// </summary>
        public event EventHandler _onKomunikatOdDrukarki1;
        /// <summary>
        /// Wyjątek w pętli podczas wykonywania rozkazu
        /// </summary>
        public event EventHandler<string> _onBladOgolnyZGlownejPetli;
        public event EventHandler<string> _logInfo;
        /// <summary>
        /// Wynik okresowego sprawdzenia statusu: true, gdy drukarka jest gotowa
        /// </summary>
        public event EventHandler<bool> _onFiscalPrinterStatusChanged;
        public event EventHandler<bool> _onFiscalDocumentCopyPrinted;

        private readonly EventHandler<bool> _kopiaWydrukowana;
        private readonly EventHandler _komunikatDrukarki;
        /// <summary>
        /// Pierwsze sprawdzenie statusu sekundę po starcie, gdy właściciel pętli zdążył już podpiąć
        /// zdarzenia
        /// </summary>
        private DateTime _nastepneSprawdzenieStatusu = DateTime.Now.AddSeconds(1);

        public FiscalPrinterLoop(DF drukarka)
        {
            Drukarka = drukarka;
            _kopiaWydrukowana = (s, e) => _onFiscalDocumentCopyPrinted?.Invoke(this, e);
            _komunikatDrukarki = (s, e) => _onKomunikatOdDrukarki1?.Invoke(s, e);
        }

        public DF Drukarka { get; }

        /// <summary>
        /// Co ile sprawdzać status drukarki, gdy nie ma rozkazów
        /// </summary>
        public TimeSpan OdstepSprawdzaniaStatusu { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Tworzy pętlę na podanej drukarce, uruchamia ją i ustawia jako Instance, zatrzymując
        /// poprzednią
        /// </summary>
        public static FiscalPrinterLoop Start(DF drukarka)
        {
            _instance?.Stop();
            FiscalPrinterLoop Petla = new FiscalPrinterLoop(drukarka);
            drukarka.OnFiscalDocumentCopyPrinted += Petla._kopiaWydrukowana;
            drukarka.OnKomunikatDrukarki += Petla._komunikatDrukarki;
            _instance = Petla;
            Petla.UruchomWatek("FiscalPrinterLoop");
            return Petla;
        }

        /// <summary>
        /// Kończy pętlę i czeka na jej wątek
        /// </summary>
        public void Stop()
        {
            ZatrzymajWatek();
        }

        protected override void PoZakonczeniu()
        {
            Drukarka.OnFiscalDocumentCopyPrinted -= _kopiaWydrukowana;
            Drukarka.OnKomunikatDrukarki -= _komunikatDrukarki;
            Interlocked.CompareExchange(ref _instance, null, this);
        }

        /// <summary>
        /// Wczytuje stawki VAT (wiersze tabeli "VAT") do drukarki; według nich linijki dostają
        /// symbole stawek. Do drukarki wysyła je dopiero rozkaz WyslanieStawekVAT.
        /// </summary>
        public void WczytajStawkiVAT(DataRow[] stawki)
        {
            Drukarka.StawkiVAT = stawki.Select(w => new OpisStawkiVAT(w)).ToList();
        }

        /// <summary>
        /// Dodaje rozkaz do kolejki
        /// </summary>
        public void WrzucRozkaz(RozkazDF rozkaz)
        {
            MagazynKolejkiRozkazow.Singleton.Dodaj(rozkaz);
        }

        protected override void Petla()
        {
            RozkazDF rozkaz = MagazynKolejkiRozkazow.Singleton.Pierwszy();
            if (rozkaz != null)
            {
                Wykonaj(rozkaz);
            }
            else if (DateTime.Now >= _nastepneSprawdzenieStatusu)
            {
                bool Gotowa;
                try
                {
                    Gotowa = Drukarka.OdczytajStatusSzybko();
                }
                catch (Exception bt)
                {
                    _logInfo?.Invoke(this, "Status drukarki: " + bt.Message);
                    Gotowa = false;
                }
                _nastepneSprawdzenieStatusu = DateTime.Now + OdstepSprawdzaniaStatusu;
                _onFiscalPrinterStatusChanged?.Invoke(this, Gotowa);
            }
            else
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Wykonuje rozkaz; po sukcesie zgłasza numer wydrukowanego paragonu lub faktury zdarzeniem
        /// rozkazu, po błędzie komunikat drukarki. Rozkaz wykonany albo z CzyUsunacRozkazZKolejki
        /// znika z kolejki; inny zostaje do ponowienia.
        /// </summary>
        private void Wykonaj(RozkazDF rozkaz)
        {
            _logInfo?.Invoke(this, "Rozkaz " + rozkaz.Rozkaz + " dokumentu " + rozkaz.FiscalDocumentId);
            bool Wynik = false;
            try
            {
                Wynik = Drukarka.WykonajRozkaz(rozkaz);
                if (Wynik && rozkaz.Rozkaz == EnumRodzajOperacji.Paragon)
                {
                    rozkaz.OnFiscalDocumentNumberChanged?.Invoke(rozkaz, rozkaz.NumerWydrukuFiskalnego);
                }
                else if (Wynik && rozkaz.Rozkaz == EnumRodzajOperacji.Faktura)
                {
                    rozkaz.OnInvoicePrintNumberChanged?.Invoke(rozkaz, rozkaz.NumerWydrukuFaktury);
                }
                else if (!Wynik && (rozkaz.Rozkaz == EnumRodzajOperacji.Paragon || rozkaz.Rozkaz == EnumRodzajOperacji.Faktura))
                {
                    _onFiscalBillPrintError?.Invoke(this, new OnFiscalBillPrintErrorEventArgs { Message = Drukarka.KomunikatBledu });
                }
            }
            catch (Exception bt)
            {
                _onBladOgolnyZGlownejPetli?.Invoke(this, bt.Message);
            }
            if (Wynik || rozkaz.CzyUsunacRozkazZKolejki)
            {
                MagazynKolejkiRozkazow.Singleton.Usun(rozkaz);
            }
            else
            {
                Thread.Sleep(1000);
            }
            _logInfo?.Invoke(this, "Rozkaz " + rozkaz.Rozkaz + (Wynik ? " wykonany" : " zakończony błędem: " + Drukarka.KomunikatBledu));
            _OnCommandCompletion?.Invoke(this, new OnCommandCompletionEventArgs { IsSuccess = Wynik, RozkazDF = rozkaz });
        }
    }
}
