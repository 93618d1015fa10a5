using Narzedzia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Klasa obsługi drukarek z protokołem Posnet Thermal. Komenda ma postać
    /// ESC P parametry;… kod dane suma ESC \, gdzie suma to XOR bajtów od parametrów do końca danych
    /// z wartością początkową 255, zapisany dwiema cyframi szesnastkowymi. Drukarka nie odpowiada na
    /// komendy; o błąd i numery dokumentów pyta się komendą statusu ESC P 0#s ESC \, na którą
    /// odpowiada ESC P 1#X błąd;tryb fiskalny;transakcja;numer paragonu;numer faktury/numer
    /// unikatowy ESC \.
    /// Łącze: "host:port" to TCP, "PORT,prędkość" to port szeregowy.
    /// </summary>
    public abstract class DFPosnetThermal : DF
    {
        private static readonly Encoding Kodowanie = Encoding.UTF8;

        /// <summary>
        /// Opisy kodów błędów drukarki
        /// </summary>
        private static readonly Dictionary<Int32, String> OpisyBledow = new Dictionary<Int32, String>
        {
            { 1, "Nie zainicjowany zegar RTC" },
            { 2, "Nieprawidłowy bajt kontrolny" },
            { 3, "Nieprawidłowa ilość parametrów" },
            { 4, "Nieprawidłowy parametr" },
            { 7, "Nieprawidłowa data" },
            { 19, "Nieprawidłowa stawka PTU" },
            { 21, "Nieprawidłowa wartość" },
            { 22, "Paragon nie został zainicjowany" },
            { 28, "Nieprawidłowa wartość całkowita" },
        };

        private String AdresTCP;
        private Int32 PortTCP;
        private TcpClient KlientTCP;
        private NetworkStream StrumienTCP;

        /// <summary>
        /// Czy drukarka jest podłączona przez sieć (w przeciwnym razie przez port szeregowy)
        /// </summary>
        public Boolean CzyPolaczenieEthernet { get; private set; }
        /// <summary>
        /// Port szeregowy drukarki (null przy łączu sieciowym)
        /// </summary>
        public SerialPort PortRS { get; private set; }

        /// <summary>
        /// Czy należy osobno drukować opakowania
        /// </summary>
        protected abstract Boolean CzyOsobnoDrukowacOpakowania { get; }
        /// <summary>
        /// Numer wydruku niefiskalnego (pierwszy parametr komendy $w)
        /// </summary>
        protected abstract Byte RodzajWydrukuNieFiskalnego { get; }
        public abstract Boolean LinijkaNiefiskalna(String Tresc, Byte RodzajWydruku, Byte NumerLinijki);

        /// <summary>
        /// Dalsze parametry komendy rozpoczynającej wydruk niefiskalny (linijka 0)
        /// </summary>
        protected virtual String KoniecKomendyPoczatkuWydrukuNiefiskalnego
        {
            get { return ";0;0;0;0;0$w"; }
        }

        /// <summary>
        /// Komenda kończąca wydruk niefiskalny (linijka 255), po numerze wydruku
        /// </summary>
        protected virtual String KomendaKoncaRaportuNiefiskalnego
        {
            get { return ";255;0;0;0;0;0$w"; }
        }

        public override void UstawKomunikacje(String Parametry, Byte pNumerZwolnionejStawkiVAT)
        {
            Rozlacz();
            Komunikacja = Parametry;
            NumerZwolnionejStawkiVAT = pNumerZwolnionejStawkiVAT;
            String[] Czesci = Parametry.Split(',');
            if (Czesci.Length == 2)
            {
                PortRS = new SerialPort(Czesci[0].Trim(), Czesci[1].Trim().Int2Int(), Parity.None, 8, StopBits.One);
                CzyPolaczenieEthernet = false;
            }
            else
            {
                Int32 Dwukropek = Parametry.LastIndexOf(':');
                AdresTCP = Parametry.Substring(0, Dwukropek).Trim();
                PortTCP = Parametry.Substring(Dwukropek + 1).Trim().Int2Int();
                PortRS = null;
                CzyPolaczenieEthernet = true;
            }
        }

        /// <summary>
        /// Ramka komendy: ESC P komenda suma ESC \
        /// </summary>
        public static String Ramka(String Komenda)
        {
            Int32 Suma = 255;
            foreach (Byte Bajt in Kodowanie.GetBytes(Komenda))
            {
                Suma ^= Bajt;
            }
            return DaneStale.ESC + "P" + Komenda + Suma.ToString("X2") + DaneStale.ESC + "\\";
        }

        /// <summary>
        /// Wysyła komendę do drukarki, w ramce z sumą kontrolną albo (CzyRamka = false) tak, jak ją
        /// podano; łącze otwiera, gdy jest zamknięte.
        /// </summary>
        /// <returns>Prawda jeżeli komenda została wysłana</returns>
        public Boolean KomendaPosnet(String Komenda, Boolean CzyRamka)
        {
            Byte[] Dane = Kodowanie.GetBytes(CzyRamka ? Ramka(Komenda) : Komenda);
            try
            {
                if (CzyPolaczenieEthernet)
                {
                    if (KlientTCP == null)
                    {
                        KlientTCP = new TcpClient { NoDelay = true };
                        if (!KlientTCP.ConnectAsync(AdresTCP, PortTCP).Wait(3000))
                        {
                            throw new IOException("Brak połączenia z drukarką " + Komunikacja);
                        }
                        StrumienTCP = KlientTCP.GetStream();
                    }
                    StrumienTCP.Write(Dane, 0, Dane.Length);
                }
                else
                {
                    if (PortRS == null)
                    {
                        return false;
                    }
                    if (!PortRS.IsOpen)
                    {
                        PortRS.Open();
                    }
                    PortRS.Write(Dane, 0, Dane.Length);
                }
                return true;
            }
            catch (Exception bt)
            {
                KomunikatBledu = bt.GetBaseException().Message;
                ZapiszDoLogu(KomunikatBledu);
                Rozlacz();
                return false;
            }
        }

        /// <summary>
        /// Odczytuje odpowiedź z łącza sieciowego do końca ramki (ESC \) albo do przerwy dłuższej niż
        /// Czas milisekund
        /// </summary>
        public Byte[] OdczytajOdpowiedzTCP(Int32 Czas)
        {
            List<Byte> Odpowiedz = new List<Byte>();
            if (StrumienTCP == null)
            {
                return Odpowiedz.ToArray();
            }
            KlientTCP.ReceiveTimeout = Czas;
            Byte[] Bufor = new Byte[256];
            try
            {
                while (!CzyKoniecRamki(Odpowiedz))
                {
                    Int32 Ilosc = StrumienTCP.Read(Bufor, 0, Bufor.Length);
                    if (Ilosc <= 0)
                    {
                        break;
                    }
                    Odpowiedz.AddRange(new ArraySegment<Byte>(Bufor, 0, Ilosc));
                }
            }
            catch (IOException bt)
            {
                ZapiszDoLogu("Koniec czasu odpowiedzi: " + bt.Message);
            }
            return Odpowiedz.ToArray();
        }

        /// <summary>
        /// Odczytuje odpowiedź z portu szeregowego do końca ramki (ESC \) albo po LiczbaProb kolejnych
        /// 50 ms bez danych
        /// </summary>
        public Byte[] OdbierzRS(Int32 LiczbaProb)
        {
            List<Byte> Odpowiedz = new List<Byte>();
            Int32 Proby = 0;
            while (Proby < LiczbaProb && !CzyKoniecRamki(Odpowiedz))
            {
                Int32 Ilosc = PortRS.BytesToRead;
                if (Ilosc > 0)
                {
                    Byte[] Bufor = new Byte[Ilosc];
                    Ilosc = PortRS.Read(Bufor, 0, Ilosc);
                    Odpowiedz.AddRange(new ArraySegment<Byte>(Bufor, 0, Ilosc));
                    Proby = 0;
                }
                else
                {
                    Thread.Sleep(50);
                    Proby++;
                }
            }
            return Odpowiedz.ToArray();
        }

        private static Boolean CzyKoniecRamki(List<Byte> Dane)
        {
            return Dane.Count >= 2 && Dane[Dane.Count - 2] == DaneStale.ESC && Dane[Dane.Count - 1] == '\\';
        }

        /// <summary>
        /// Zamyka połączenie sieciowe i port szeregowy
        /// </summary>
        public void Rozlacz()
        {
            StrumienTCP = null;
            KlientTCP?.Dispose();
            KlientTCP = null;
            if (PortRS != null && PortRS.IsOpen)
            {
                PortRS.Close();
            }
        }

        /// <summary>
        /// Każdy rozkaz wykonuje się na świeżo otwartym łączu, zamykanym po rozkazie
        /// </summary>
        public override Boolean WykonajRozkaz(RozkazDF rozkaz)
        {
            try
            {
                return base.WykonajRozkaz(rozkaz);
            }
            finally
            {
                Rozlacz();
            }
        }

        /// <summary>
        /// Pyta o status; daje pola odpowiedzi po ESC P 1#X (błąd, tryb fiskalny, transakcja, numer
        /// paragonu, numer faktury, numer unikatowy) albo null, gdy drukarka nie odpowiedziała
        /// </summary>
        private String[] ZapytajOStatus()
        {
            if (!KomendaPosnet(DaneStale.ESC + "P0#s" + DaneStale.ESC + "\\", false))
            {
                return null;
            }
            String Odpowiedz = Kodowanie.GetString(CzyPolaczenieEthernet ? OdczytajOdpowiedzTCP(250) : OdbierzRS(6));
            if (!Odpowiedz.StartsWith(DaneStale.ESC + "P1#X") || !Odpowiedz.EndsWith(DaneStale.ESC + "\\"))
            {
                return null;
            }
            String[] Pola = Odpowiedz.Substring(5, Odpowiedz.Length - 7).Split(new Char[] { ';', '/' });
            return Pola.Length == 6 ? Pola : null;
        }

        /// <summary>
        /// Błąd zgłoszony przez drukarkę kończy rozkaz jej komunikatem; po paragonie lub fakturze
        /// numer wydrukowanego dokumentu trafia do rozkazu.
        /// </summary>
        protected override Boolean OdczytajWynikDokumentu()
        {
            String[] Pola = ZapytajOStatus();
            if (Pola == null)
            {
                KomunikatBledu = "Brak odpowiedzi na pytanie o status #s";
                return false;
            }
            BladWykonaniaRozkazu = Pola[0].Int2Int();
            if (BladWykonaniaRozkazu > 0)
            {
                KomunikatBledu = OpisyBledow.TryGetValue(BladWykonaniaRozkazu, out String Opis)
                    ? Opis + " (błąd " + BladWykonaniaRozkazu + ")"
                    : "Błąd drukarki nr " + BladWykonaniaRozkazu;
                return false;
            }
            if (DaneParagonu.Rozkaz == EnumRodzajOperacji.Paragon)
            {
                NumerParagonu = Pola[3].Int2Int();
                DaneParagonu.NumerParagonu = (Int32)NumerParagonu;
                DaneParagonu.NumerWydrukuFiskalnego = (Int32)NumerParagonu;
            }
            else if (DaneParagonu.Rozkaz == EnumRodzajOperacji.Faktura)
            {
                DaneParagonu.NumerWydrukuFaktury = Pola[4].Int2Int();
            }
            NumerUnikatowy = Pola[5];
            return true;
        }

        public override String OdczytajInformacje()
        {
            String[] Pola = ZapytajOStatus();
            Rozlacz();
            if (Pola == null)
            {
                return "Brak odpowiedzi drukarki";
            }
            NumerUnikatowy = Pola[5];
            TypDrukarki = NazwaDrukarki();
            return TypDrukarki + ", numer unikatowy " + NumerUnikatowy;
        }

        protected override Boolean WydrukujNaglowekParagonu()
        {
            return KomendaPosnet("0$h", true);
        }

        protected override EnumWynikLinijki WydrukujLinijkeParagonu(Int32 NumerLinijki, ref Int32 NumerLinijkiParagonu)
        {
            RozkazDFLinijka Linijka = DaneParagonu.Linijki[NumerLinijki];
            String Rozkaz = (NumerLinijkiParagonu + 1).ToString() + "$l" + StringNieDluzszyNiz(Linijka.NazwaTowaru.Trim(), 40) + DaneStale.ENTER
                + KonwersjaDecimal(Linijka.Ilosc, 3) + DaneStale.ENTER
                + StawkaVAT(Linijka.StawkaVAT).ToString() + "/" + KonwersjaDecimal(Linijka.CenaBrutto) + "/" + KonwersjaDecimal(Linijka.Wartosc) + "/";
            if (!KomendaPosnet(Rozkaz, true))
            {
                return EnumWynikLinijki.Blad;
            }
            NumerLinijkiParagonu++;
            return EnumWynikLinijki.Poprawnie;
        }

        /// <summary>
        /// Kończy paragon sumą linijek, zapłaconą gotówką
        /// </summary>
        protected override Boolean WydrukujPodsumowanieParagonu()
        {
            String Suma = KonwersjaDecimal(SumaDokumentu());
            return KomendaPosnet("1;0$e01" + DaneStale.ENTER + DaneStale.ENTER + DaneStale.ENTER + Suma + "/" + Suma + "/", true);
        }

        protected override void AnulujParagon()
        {
            KomendaPosnet("0$e", true);
        }

        public override Boolean RaportDobowy()
        {
            return KomendaPosnet(DateTime.Now.ToString("yy;MM;dd", CultureInfo.InvariantCulture) + "#r", true);
        }

        protected override Boolean RaportOkresowy(DateTime OdDnia, DateTime DoDnia)
        {
            return KomendaPosnet(OdDnia.ToString("yy;MM;dd", CultureInfo.InvariantCulture) + ";" + DoDnia.ToString("yy;MM;dd", CultureInfo.InvariantCulture) + "#o", true);
        }

        protected override Boolean RaportKoncaZmiany()
        {
            return KomendaPosnet("0#k", true);
        }

        public override Boolean KopiaPamieci()
        {
            return KomendaPosnet("0#c", true);
        }

        public override Boolean OtwarcieSzuflady()
        {
            return KomendaPosnet("1$d", true);
        }

        public override void WyslanieDoWyswietlacza(String TekstDoWyslania)
        {
            KomendaPosnet("2$d" + StringNieDluzszyNiz(TekstDoWyslania, 20), true);
        }

        protected override Boolean UstawZegar(DateTime Czas)
        {
            return KomendaPosnet(Czas.ToString("yy;MM;dd;HH;mm;ss", CultureInfo.InvariantCulture) + "$c", true);
        }

        /// <summary>
        /// Wydruk niefiskalny: linijka 0 go rozpoczyna, kolejne linijki niosą tekst, linijka 255 go
        /// kończy
        /// </summary>
        public override Boolean WydrukujDokumentNiefiskalny(List<String> wejscie)
        {
            if (!KomendaPosnet(RodzajWydrukuNieFiskalnego.ToString() + ";0" + KoniecKomendyPoczatkuWydrukuNiefiskalnego, true))
            {
                return false;
            }
            for (Int32 i = 0; i < wejscie.Count; i++)
            {
                if (!LinijkaNiefiskalna(wejscie[i], RodzajWydrukuNieFiskalnego, (Byte)(i + 1)))
                {
                    return false;
                }
            }
            return KomendaPosnet(RodzajWydrukuNieFiskalnego.ToString() + KomendaKoncaRaportuNiefiskalnego, true);
        }

        /// <summary>
        /// Zamówienie: nazwy i ilości linijek rozkazu jako wydruk niefiskalny
        /// </summary>
        public override Boolean WydrukujZamowienie()
        {
            return WydrukujDokumentNiefiskalny(DaneParagonu.Linijki.ConvertAll(l => l.NazwaTowaru + " x " + KonwersjaDecimal(l.Ilosc, 3)));
        }
    }
}
