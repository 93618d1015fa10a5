/*
 * Drives a Novitus HDe printer by overriding parts of the Posnet thermal driver. Each override
 * builds a text command and sends it through KomendaPosnet: non-fiscal lines, the invoice header,
 * invoice lines and summary, and the VAT rate table. The invoice methods read the current document
 * from DaneParagonu, and the header declares that document's line count before the lines
 * themselves are sent. OdczytajStatusSzybko also manages the connection: it opens a closed serial
 * port and closes it again afterwards, or drops the Ethernet link. It then turns the reply into
 * BladWykonaniaRozkazu.
 */
using Narzedzia;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    /// <summary>
    /// Klasa obsługi drukarek Novitus HDe
    /// </summary>
    public class DrukarkaNovitusHDe : DFPosnetThermal
    {
        public DrukarkaNovitusHDe(EventHandler<bool> onFiscalDocumentCopyPrinted = null) 
        {
            OnFiscalDocumentCopyPrinted = onFiscalDocumentCopyPrinted;
        }

        /// <summary>
        /// Czy należy osobno drukować opakowania
        /// </summary>
        protected override Boolean CzyOsobnoDrukowacOpakowania
        {
            get { return true; }
        }
        /// <summary>
        /// Podaje nazwę drukarki
        /// </summary>
        /// <returns>Nazwa drukarki</returns>
        public override String NazwaDrukarki()
        {
            return "Novitus HDe " + WersjaDrukarki;
        }

        /// <summary>
        /// Komenda dla wydruku niefiskalnego do losowego wiersza
        /// </summary>
        protected override Byte RodzajWydrukuNieFiskalnego
        {
            get { return 200; }
        }

        /// <summary>
        /// Komenda końca raportu niefiskalnego
        /// </summary>
        protected override String KomendaKoncaRaportuNiefiskalnego
        {
            get { return base.KomendaKoncaRaportuNiefiskalnego; }
        }

        public override bool LinijkaNiefiskalna(String Tresc, Byte RodzajWydruku, Byte NumerLinijki)
        {
            // Blank or whitespace-only text is skipped and still counts as success, so no empty
            // line reaches the printer. A null Tresc throws here.
            if (Tresc.Trim().Length == 0)
            {
                return true;
            }
            String Tekst = RodzajWydruku.ToString().Trim() + ";" + NumerLinijki.ToString().Trim() + ";0;0;0;0;0$w" + StringNieDluzszyNiz(Tresc, 60) + DaneStale.ENTER;
            return KomendaPosnet(Tekst, true);
        }

        /// <summary>
        /// Komenda kończąca komendę poczatku wydruku twardego
        /// </summary>
        protected override String KoniecKomendyPoczatkuWydrukuNiefiskalnego
        {
            get { return base.KoniecKomendyPoczatkuWydrukuNiefiskalnego; }
        }

        /// <summary>
        /// Funkcja wysyła żądanie drukowania kopii ostatniego paragonu lub raportu
        /// </summary>
        /// <returns>Prawda jeżeli wykonanie było poprawne</returns>
        public override bool KopiaPamieci()
        {
            return base.KopiaPamieci();
        }

        /// <summary>
        /// Funkcja odczytuje status drukarki
        /// </summary>
        /// <returns>Prawda jeżeli operacja przebiegła poprawnie</returns>
        public override bool OdczytajStatusSzybko()
        {
            // Records whether this method opened the serial port itself, so only a port it opened
            // is closed again; a port that was already open stays open.
            Boolean CzyZamkniecie = false;
            if (!CzyPolaczenieEthernet)
            {
                if (PortRS == null)
                {
                    // A serial setup without a port object fails at once and leaves KomunikatBledu
                    // unchanged.
                    return false;
                }
                if (!PortRS.IsOpen)
                {
                    CzyZamkniecie = true;
                    try
                    {
                        PortRS.Open();
                    }
                    catch (Exception bt)
                    {
                        KomunikatBledu = bt.Message;
                        return false;
                    }
                }
            }
            // If the query cannot be sent, the connection is released the same way as after a
            // reply, and the method returns false without reading anything.
            if (!KomendaPosnet(DaneStale.ESC.ToString() + "P0#s" + DaneStale.ESC.ToString() + "\\", false))
            {
                KomunikatBledu = "Błąd wysyłki pytania o status #s";
                if (!CzyPolaczenieEthernet)
                {
                    if (CzyZamkniecie)
                    {
                        try
                        {
                            Thread.Sleep(200);
                            PortRS.Close();
                        }
                        catch (Exception bf)
                        {
                            KomunikatBledu += bf.Message;
                        }
                    }
                }
                else
                {
                    Rozlacz();
                }
                return false;
            }
            Thread.Sleep(50);
            // Each transport has its own reader; the bytes are decoded as UTF-8 before parsing.
            byte[] Odpowiedz = CzyPolaczenieEthernet ? OdczytajOdpowiedzTCP(250) : OdbierzRS(6);
            String OdpowiedzDrukarki = Encoding.UTF8.GetString(Odpowiedz);

            if (CzyPolaczenieEthernet)
            {
                // The Ethernet link is dropped after every status query, whether it succeeded or
                // failed.
                Rozlacz();
            }
            else
            {
                if (CzyZamkniecie)
                {
                    try
                    {
                        Thread.Sleep(200);
                        PortRS.Close();
                    }
                    catch (Exception bf)
                    {
                        KomunikatBledu += bf.Message;
                    }
                }
            }

            // The first five characters are skipped as a reply prefix; the error code is taken
            // from the first field only when there are more than three fields and the last has
            // more than three characters. Otherwise BladWykonaniaRozkazu stays 0, never the code
            // of an earlier command.
            if (OdpowiedzDrukarki.Length > 5)
            {
                BladWykonaniaRozkazu = 0;
                OdpowiedzDrukarki = OdpowiedzDrukarki.Substring(5);
                // Splits on both ';' and '/'. For example, if the text left after the prefix is
                // "0;1;2;3/abcd", it gives five fields, and the last one, "abcd", has four
                // characters. The first field "0" then goes through Int2Int, and a result of 0
                // makes the method return true.
                String[] OdpowiedzTablica = OdpowiedzDrukarki.Split(new Char[] { ';', '/' });
                if (OdpowiedzTablica.Length > 3)
                {
                    if (OdpowiedzTablica[OdpowiedzTablica.Length-1].Length > 3)
                    {
                        try
                        {
                            BladWykonaniaRozkazu = OdpowiedzTablica[0].Trim().Int2Int();
                        }
                        catch (Exception bf)
                        {
                            WyslijKomunikatBledu(bf.Message);
                            // A first field that makes Int2Int throw forces a nonzero code, so the
                            // status check fails.
                            BladWykonaniaRozkazu = 255;
                        }
                    }
                }
            }
            else
            {
                WyslijKomunikatBledu("Brak odpowiedzi na pytanie o status #s");
                // A reply of five characters or fewer, including an empty one, is treated as no
                // answer and fails.
                BladWykonaniaRozkazu = 250;
            }
            // Any nonzero code gives false, and the code stays in BladWykonaniaRozkazu for the
            // caller.
            if (BladWykonaniaRozkazu > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Funkcja wydrukuje nagłówek faktury 
        /// </summary>
        /// <returns>Prawda jeżeli operacja przebiegła poprawnie</returns>
        protected override Boolean WydrukujNaglowekFaktury()
        {
            List<String> OdbiorcaLinijki = new List<String>();

            #region Linijki odbiorcy
            // The name parts, street and city are word-wrapped separately. A word is added while
            // the text without the joining space is under 44 characters, so a line can reach 44.
            // For example, 40 characters plus a 3-character word gives 43, which is under 44, so "
            // " plus the word makes 44. The first line of each block starts with a space, and
            // empty name parts add extra spaces.
            String[] NazwaKlienta = (DaneParagonu.NazwaKlienta1 + " " + DaneParagonu.NazwaKlienta2 + " " + DaneParagonu.NazwaKlienta3).Split(' ');
            String TempTekst = String.Empty;
            for (Int32 i = 0; i < NazwaKlienta.Length; i++)
            {
                if ((TempTekst + NazwaKlienta[i]).Length < 44)
                {
                    TempTekst += " " + NazwaKlienta[i];

                }
                else
                {
                    OdbiorcaLinijki.Add(TempTekst);
                    TempTekst = NazwaKlienta[i];
                }
            }
            if (TempTekst.Length > 0)
            {
                OdbiorcaLinijki.Add(TempTekst);
            }

            String[] UlicaKlienta = DaneParagonu.Ulica.Split(' ');
            TempTekst = String.Empty;
            for (Int32 i = 0; i < UlicaKlienta.Length; i++)
            {
                if ((TempTekst + UlicaKlienta[i]).Length < 44)
                {
                    TempTekst += " " + UlicaKlienta[i];
                }
                else
                {
                    OdbiorcaLinijki.Add(TempTekst);
                    TempTekst = UlicaKlienta[i];
                }
            }
            if (TempTekst.Length > 0)
            {
                OdbiorcaLinijki.Add(TempTekst);
            }

            String[] MiastoKlienta = DaneParagonu.Miasto.Split(' ');
            TempTekst = String.Empty;
            for (Int32 i = 0; i < MiastoKlienta.Length; i++)
            {
                if ((TempTekst + MiastoKlienta[i]).Length < 44)
                {
                    TempTekst += " " + MiastoKlienta[i];
                }
                else
                {
                    OdbiorcaLinijki.Add(TempTekst);
                    TempTekst = MiastoKlienta[i];
                }
            }
            if (TempTekst.Length > 0)
            {
                OdbiorcaLinijki.Add(TempTekst);
            }

            // More than five wrapped lines are thrown away. Instead, the trimmed, joined fields
            // are cut into fixed 44-character slices, ignoring word boundaries; for example, 100
            // characters give slices of 44, 44 and 12.
            if (OdbiorcaLinijki.Count > 5)
            {
                OdbiorcaLinijki = new List<String>();
                String TempTekst2 = DaneParagonu.NazwaKlienta1.Trim() + " " + DaneParagonu.NazwaKlienta2.Trim() + " "
                                    + DaneParagonu.NazwaKlienta3.Trim() + " " + DaneParagonu.Ulica.Trim() + " " + DaneParagonu.Miasto.Trim();
                Int32 Parowanie = 0;
                Int32 Parowanie2 = 0;
                Byte DlugoscLinijkiFaktury = 44;
                while (Parowanie < TempTekst2.Length)
                {
                    if (TempTekst2.Length - Parowanie > DlugoscLinijkiFaktury)
                    {
                        Parowanie2 = DlugoscLinijkiFaktury;
                    }
                    else
                    {
                        Parowanie2 = TempTekst2.Length - Parowanie;
                    }
                    OdbiorcaLinijki.Add(TempTekst2.Substring(Parowanie, Parowanie2));
                    Parowanie += Parowanie2;
                }
            }

            // Pads the recipient block to at least three lines; the header announces the final
            // count.
            while (OdbiorcaLinijki.Count < 3)
            {
                OdbiorcaLinijki.Add(String.Empty);
            }
            #endregion

            // Starts with the document's line count and the recipient line count, then fixed
            // flags. The invoice number has backslashes replaced with '_' and is cut to 15
            // characters. After it come the recipient lines, the NIP (20 characters), the issue
            // date and payment form via ToString, an empty line, the operator (16 characters) and
            // "#9999", each ended by ENTER.
            String NaglowekFaktury = DaneParagonu.Linijki.Count.ToString().Trim() + ";" + OdbiorcaLinijki.Count.ToString() + ";1;2;0;0;0;0;0;0;$h";
            NaglowekFaktury += StringNieDluzszyNiz(DaneParagonu.NumerFaktury.Replace('\\', '_'), 15) + DaneStale.ENTER;
            foreach (String Linijka in OdbiorcaLinijki)
            {
                NaglowekFaktury += Linijka + DaneStale.ENTER;
            }
            NaglowekFaktury += StringNieDluzszyNiz(DaneParagonu.NIP, 20) + DaneStale.ENTER;
            NaglowekFaktury += DaneParagonu.DataWystawienia.ToString() + DaneStale.ENTER;
            NaglowekFaktury += DaneParagonu.FormaPlatnosci.ToString() + DaneStale.ENTER;
            NaglowekFaktury += String.Empty + DaneStale.ENTER;
            NaglowekFaktury += StringNieDluzszyNiz(DaneParagonu.Operator, 16) + DaneStale.ENTER;
            NaglowekFaktury += "#9999" + DaneStale.ENTER;
            return KomendaPosnet(NaglowekFaktury, true);
        }

        /// <summary>
        /// Funkcja wydrukuje pojedynczą linijkę faktury 
        /// </summary>
        /// <param name="NumerLinijki">Numer wydrukowanej linijki</param>
        /// <returns>Prawda jeżeli operacja przebiegła poprawnie</returns>
        protected override Boolean WydrukujLinijkeFaktury(Int32 NumerLinijki)
        {
            RozkazDFLinijka Linijka;
            // An index outside the document's lines is logged and returns false without sending
            // anything.
            if (DaneParagonu.Linijki.Count > NumerLinijki)
            {
                Linijka = DaneParagonu.Linijki[NumerLinijki];
            }
            else
            {
                ZapiszDoLogu("Brak linijki paragonu o numerze " + NumerLinijki.ToString());
                return false;
            }
            String RozkazDrukowania = String.Empty;
            String TekstLinijki = StringNieDluzszyNiz(StawkaVAT(Linijka.StawkaVAT).ToString() + Linijka.NazwaTowaru.Trim(), 38);
            // Quantity is converted with three decimals. Rate, gross price and value follow, each
            // terminated by '/'.
            RozkazDrukowania = (NumerLinijki + 1).ToString().Trim() + "$l" + TekstLinijki + DaneStale.ENTER + KonwersjaDecimal(Linijka.Ilosc, 3) + DaneStale.ENTER;
            RozkazDrukowania += StawkaVAT(Linijka.StawkaVAT).ToString() + "/" + KonwersjaDecimal(Linijka.CenaBrutto) + "/" + KonwersjaDecimal(Linijka.Wartosc) + "/";
            if (!KomendaPosnet(RozkazDrukowania, true))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Funkcja wydrukuje podsumowanie faktury
        /// </summary>
        /// <returns>Prawda jeżeli operacja przebiegła poprawnie</returns>
        protected override Boolean WydrukujPodsumowanieFaktury()
        {
            // The document total from SumaDokumentu is sent twice, followed by 0, after the
            // "ZAPLACONO" text and two empty lines.
            decimal SumaZFaktury = SumaDokumentu();
            String PodsumowanieFaktury = "1;0;0;0;0;1;1;1;1;$e01" + DaneStale.ENTER + "ZAPLACONO" + DaneStale.ENTER;
            PodsumowanieFaktury += DaneStale.ENTER + DaneStale.ENTER + KonwersjaDecimal(SumaZFaktury) + "/" + KonwersjaDecimal(SumaZFaktury) + "/0/";
            if (!KomendaPosnet(PodsumowanieFaktury, true))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Funkcja wysyła do drukarki stawki VAT
        /// </summary>
        /// <returns>Prawda jeżeli wykonanie było poprawne</returns>
        protected override Boolean WyslanieStawekVAT()
        {
            // All seven slots start at 101, which any rate number not in StawkiVAT keeps, and an
            // exempt rate is sent as 100. Rate numbers 1 to 7 map to slots 0 to 6; other numbers
            // are ignored, and for a duplicate number the later entry wins. For example, VAT_Nr 1
            // at 23 and VAT_Nr 4 exempt give 23, 101, 101, 100, 101, 101, 101.
            Decimal[] VATy = new decimal[7];
            for (Int32 i = 0; i < VATy.Length; i++)
            {
                VATy[i] = new Decimal(101);
            }
            Int32 NumerStawkiVAT = 0;
            Decimal Prowizja = 0;
            foreach (OpisStawkiVAT Opis in StawkiVAT)
            {
                NumerStawkiVAT = Opis.VAT_Nr - 1;
                Prowizja = Opis.VAT_Procent;
                if (Opis.VAT_CzyZwolniona)
                {
                    Prowizja = new Decimal(100);
                }
                if (NumerStawkiVAT >= 0 && NumerStawkiVAT < VATy.Length)
                {
                    VATy[NumerStawkiVAT] = Prowizja;
                }
            }
            // Each slot value is converted with KonwersjaDecimal and followed by '/'.
            String Rozkaz = "7$p";
            for (Int32 i = 0; i < VATy.Length; i++)
            {
                Rozkaz += KonwersjaDecimal(VATy[i]) + "/";
            }
            return KomendaPosnet(Rozkaz, true);
        }
    }
}
