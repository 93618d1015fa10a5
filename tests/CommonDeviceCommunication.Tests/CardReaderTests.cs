using System.Collections.Concurrent;
using CardReaderStandIn;
using CommonDeviceCommunication.CardReader;

namespace CommonDeviceCommunication.Tests
{
    public class CardReaderTests
    {
        [Fact]
        public void EachCardPresentedArrivesAsOneEventWithItsBytes()
        {
            using var czytnik = new CardReaderDevice();
            var karty = new BlockingCollection<byte[]>();
            CardReaderLoop petla = CardReaderLoop.Start("127.0.0.1:" + czytnik.Port);
            petla._onOdebranoCzytnikRS += (o, bajty) => karty.Add(bajty);
            // Waits up to 5 s for the loop to connect before any card is presented.
            Assert.True(SpinWait.SpinUntil(() => czytnik.ConnectedClients == 1, 5000));

            byte[] pierwsza = Convert.FromHexString("04A1B2C3D4");
            byte[] druga = Convert.FromHexString("0D0A00FF1B");
            czytnik.Present(pierwsza);
            Assert.True(karty.TryTake(out byte[] odebrana, 5000));
            Assert.Equal(pierwsza, odebrana);
            czytnik.Present(druga);
            Assert.True(karty.TryTake(out odebrana, 5000));
            Assert.Equal(druga, odebrana);
            // No third event within 500 ms: each presented card gives exactly one event.
            Assert.False(karty.TryTake(out _, 500));

            petla.Stop();
            Assert.Null(CardReaderLoop.Instance);
        }
    }
}
