/*
 * Simulates a fiscal printer without any hardware: every bool-returning member returns true, and
 * the only real work is numbering receipts and invoices and raising callbacks. WykonajRozkaz
 * stores the command in DaneParagonu and resets the result fields. It then numbers receipts and
 * invoices through the two Ensure helpers, fires OnFiscalDocumentCopyPrinted for non-fiscal
 * prints, and finally reports WykonaniePoprawne. The protected print steps inherited from DF use
 * the same helpers, so a number already set on the command is kept rather than drawn again. The
 * counters are static, so all instances share them, and they are incremented atomically.
 */
using Narzedzia;
using System;
using System.Collections.Generic;

namespace CommonDeviceCommunication.DrukarkaFiskalna
{
    public class DFVirtualFiscalPrinter : DF
    {
        /// <summary>
        /// Static counters shared by every instance in the process. They start at 0, so the first
        /// number drawn is 1, and this class never resets them.
        /// </summary>
        private static int _nextFiscalPrintNumber;
        private static int _nextInvoicePrintNumber;

        public DFVirtualFiscalPrinter(EventHandler<bool> onFiscalDocumentCopyPrinted = null)
        {
            OnFiscalDocumentCopyPrinted = onFiscalDocumentCopyPrinted;
            TypDrukarki = NazwaDrukarki();
            NumerUnikatowy = "VIRTUAL";
        }

        public override bool WykonajRozkaz(RozkazDF rozkaz)
        {
            // A null command is replaced with a Status command, which matches none of the switch
            // cases, so only the success callback runs.
            DaneParagonu = rozkaz ?? new RozkazDF(EnumRodzajOperacji.Status);
            DaneParagonu.Wynik = "OK";
            KomunikatBledu = string.Empty;
            KodKontrolnyParagonu = "VIRTUAL";

            switch (DaneParagonu.Rozkaz)
            {
                case EnumRodzajOperacji.Paragon:
                    // The receipt number and the fiscal print number get the same value. A command
                    // with NumerWydrukuFiskalnego 0 and NumerParagonu 12 keeps 12, while one with
                    // both at 0 takes the next counter value.
                    NumerParagonu = EnsureFiscalPrintNumber(DaneParagonu);
                    DaneParagonu.NumerParagonu = (int)NumerParagonu;
                    DaneParagonu.NumerWydrukuFiskalnego = (int)NumerParagonu;
                    break;

                case EnumRodzajOperacji.Faktura:
                    DaneParagonu.NumerWydrukuFaktury = EnsureInvoicePrintNumber(DaneParagonu);
                    break;

                case EnumRodzajOperacji.WydrukNiefiskalny:
                case EnumRodzajOperacji.WydrukNiefiskalnyKod:
                    // The copy callback is raised with true for both non-fiscal print kinds only,
                    // never for receipts or invoices.
                    OnFiscalDocumentCopyPrinted?.Invoke(this, true);
                    break;
            }

            // Raised after the switch for every command kind, including Status and any kind the
            // switch does not handle.
            DaneParagonu.OnStatusParagonuChanged?.Invoke(DaneParagonu, EnumStatusParagonu.WykonaniePoprawne);
            return true;
        }

        public override bool KopiaPamieci()
        {
            return true;
        }

        public override bool RaportDobowy()
        {
            return true;
        }

        public override bool OtwarcieSzuflady()
        {
            return true;
        }

        public override bool OdczytajStatusSzybko()
        {
            return true;
        }

        public override String OdczytajInformacje()
        {
            // Resets the identity fields to the same values the constructor sets.
            NumerUnikatowy = "VIRTUAL";
            TypDrukarki = NazwaDrukarki();
            return "Wirtualna drukarka fiskalna gotowa";
        }

        public override bool WydrukujZamowienie()
        {
            return true;
        }

        public override bool WydrukujDokumentNiefiskalny(List<String> wejscie)
        {
            return true;
        }

        public override string NazwaDrukarki()
        {
            return "Wirtualna drukarka fiskalna";
        }

        public override void WyslanieDoWyswietlacza(string TekstDoWyslania)
        {
        }

        public override void UstawKomunikacje(String Parametry, byte pNumerZwolnionejStawkiVAT)
        {
            // A null parameter string is stored as empty; no connection is opened with it.
            Komunikacja = Parametry ?? string.Empty;
            NumerZwolnionejStawkiVAT = pNumerZwolnionejStawkiVAT;
        }

        protected override bool WydrukujNaglowekParagonu()
        {
            return true;
        }

        protected override EnumWynikLinijki WydrukujLinijkeParagonu(int NumerLinijki, ref int NumerLinijkiParagonu)
        {
            // Only advances the caller's ref counter by one per line and reports success; nothing
            // is printed.
            NumerLinijkiParagonu++;
            return EnumWynikLinijki.Poprawnie;
        }

        protected override bool WydrukujPodsumowanieParagonu()
        {
            // If WykonajRozkaz already numbered this command, the helper returns that same number,
            // so repeating the step does not consume a new one.
            NumerParagonu = EnsureFiscalPrintNumber(DaneParagonu);
            DaneParagonu.NumerWydrukuFiskalnego = (int)NumerParagonu;
            DaneParagonu.NumerParagonu = (int)NumerParagonu;
            return true;
        }

        protected override bool WydrukujNaglowekFaktury()
        {
            // The header and the summary both call the helper. The first call assigns a number,
            // and the second returns it unchanged because NumerWydrukuFaktury is then positive.
            DaneParagonu.NumerWydrukuFaktury = EnsureInvoicePrintNumber(DaneParagonu);
            return true;
        }

        protected override bool WydrukujLinijkeFaktury(int NumerLinijki)
        {
            return true;
        }

        protected override bool WydrukujPodsumowanieFaktury()
        {
            DaneParagonu.NumerWydrukuFaktury = EnsureInvoicePrintNumber(DaneParagonu);
            return true;
        }

        protected override void AnulujParagon()
        {
        }

        protected override bool RaportKoncaZmiany()
        {
            return true;
        }

        protected override bool RaportOkresowy(DateTime OdDnia, DateTime DoDnia)
        {
            return true;
        }

        protected override bool WyslanieStawekVAT()
        {
            return true;
        }

        /// <summary>
        /// Precedence is fiscal print number, then receipt number, then a new counter value. Only
        /// positive values count as set, so zero or negative falls through. Interlocked.Increment
        /// keeps concurrent draws distinct; after int.MaxValue it wraps to int.MinValue.
        /// </summary>
        private static int EnsureFiscalPrintNumber(RozkazDF rozkaz)
        {
            if (rozkaz.NumerWydrukuFiskalnego > 0)
            {
                return rozkaz.NumerWydrukuFiskalnego;
            }

            if (rozkaz.NumerParagonu > 0)
            {
                return rozkaz.NumerParagonu;
            }

            return System.Threading.Interlocked.Increment(ref _nextFiscalPrintNumber);
        }

        /// <summary>
        /// Same scheme as the fiscal helper, but with a single field to check before drawing from
        /// the invoice counter.
        /// </summary>
        private static int EnsureInvoicePrintNumber(RozkazDF rozkaz)
        {
            if (rozkaz.NumerWydrukuFaktury > 0)
            {
                return rozkaz.NumerWydrukuFaktury;
            }

            return System.Threading.Interlocked.Increment(ref _nextInvoicePrintNumber);
        }
    }
}
