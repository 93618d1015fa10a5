/*
 * Tests the virtual fiscal printer driver through the Stanowisko loop, and tests the shared
 * command queue singleton directly. The first test runs receipts and invoices through the loop and
 * checks four things: receipt and invoice numbers each rise by one, a completed receipt run again
 * keeps its number and reports it through its event, and only the non-fiscal printout reaches the
 * copy callback. The second test fills MagazynKolejkiRozkazow.Singleton and compares a JSON
 * round-tripped receipt with the commands waiting there. It then empties the queue by document id
 * and by reference.
 */
using CommonDeviceCommunication.DrukarkaFiskalna;
using Newtonsoft.Json;

namespace CommonDeviceCommunication.Tests
{
    public class VirtualPrinterAndQueueTests
    {
        [Fact]
        public void VirtualPrinter_NumbersReceiptsAndInvoices_ARepeatKeepsItsNumber_NonFiscalRaisesTheCopyEvent()
        {
            var kopie = new List<bool>();
            // The callback records each bool the driver raises, so kopie must stay empty until the
            // non-fiscal printout is run.
            using var s = new Stanowisko(new DFVirtualFiscalPrinter((o, e) => kopie.Add(e)));
            RozkazDF pierwszy = Stanowisko.Paragon(("Nocleg", 1, 250m, 8));
            RozkazDF drugi = Stanowisko.Paragon(("Kawa", 1, 9m, 23));
            int zgloszonyNumer = 0;
            drugi.OnFiscalDocumentNumberChanged += (o, numer) => zgloszonyNumer = numer;
            var pierwszaFaktura = new RozkazDF(EnumRodzajOperacji.Faktura);
            var drugaFaktura = new RozkazDF(EnumRodzajOperacji.Faktura);

            // The && short-circuits, so if one command fails the later ones are never run.
            Assert.True(s.Wykonaj(pierwszy) && s.Wykonaj(drugi) && s.Wykonaj(pierwszaFaktura) && s.Wykonaj(drugaFaktura));
            int numer = drugi.NumerWydrukuFiskalnego;
            // drugi is run again after its number is read, and the asserts below require that the
            // rerun keeps the same number.
            Assert.True(s.Wykonaj(drugi));

            Assert.Equal(pierwszy.NumerWydrukuFiskalnego + 1, numer);
            Assert.Equal((numer, numer), (drugi.NumerWydrukuFiskalnego, zgloszonyNumer));
            Assert.Equal(pierwszaFaktura.NumerWydrukuFaktury + 1, drugaFaktura.NumerWydrukuFaktury);
            Assert.Empty(kopie);

            Assert.True(s.Wykonaj(new RozkazDF(EnumRodzajOperacji.WydrukNiefiskalny)));
            Assert.Equal(new[] { true }, kopie);
        }

        [Fact]
        public void Queue_FindsAnIdenticalReceiptWaiting_RemovesByDocumentId()
        {
            var kolejka = MagazynKolejkiRozkazow.Singleton;
            RozkazDF czekajacy = Stanowisko.Paragon(("Nocleg", 1, 250m, 8));
            czekajacy.CzyUsunacRozkazZKolejki = true;
            RozkazDF innyDokument = Stanowisko.Paragon(("Nocleg", 1, 250m, 8));
            // This command has the same lines as czekajacy but document id 8, so removing by id 7
            // must leave it in the queue.
            innyDokument.FiscalDocumentId = 8;
            kolejka.Dodaj(czekajacy);
            kolejka.Dodaj(new RozkazDF(EnumRodzajOperacji.KopiaPamieci) { FiscalDocumentId = 7 });
            kolejka.Dodaj(innyDokument);

            // the same receipt as the back office sends it again
            var ponowiony = JsonConvert.DeserializeObject<RozkazDF>(JsonConvert.SerializeObject(czekajacy));
            Assert.True(kolejka.CzyJestIdentycznyParagon(ponowiony));
            ponowiony.Linijki[0].Ilosc = 2;
            Assert.False(kolejka.CzyJestIdentycznyParagon(ponowiony));

            // Both id-7 commands, the receipt and the memory copy, must go, because innyDokument
            // was added third and must now be first.
            kolejka.UsunPoFiscalDocumentId(7);
            Assert.Same(innyDokument, kolejka.Pierwszy());
            kolejka.Usun(innyDokument);
            Assert.Null(kolejka.Pierwszy());
        }

    }
}
