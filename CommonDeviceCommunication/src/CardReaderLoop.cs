using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CommonDeviceCommunication.CardReader
{
    /// <summary>
    /// Pętla czytnika kart: czyta łącze czytnika ("host:port" to TCP, "PORT,prędkość" to port
    /// szeregowy) i zgłasza _onOdebranoCzytnikRS z bajtami każdej karty. Kartą są bajty, które
    /// nadeszły bez przerwy dłuższej niż 100 ms. Zerwane łącze jest otwierane ponownie co sekundę.
    /// </summary>
    public class CardReaderLoop : DeviceCommunicationLoopBase
    {
        private static readonly Logger Log = LogManager.GetLogger("CardReaderLogger");
        private const int PrzerwaMiedzyKartami = 100;

        private static CardReaderLoop _instance;

        /// <summary>
        /// Działająca pętla albo null
        /// </summary>
        public static CardReaderLoop Instance => _instance;

        /// <summary>
        /// Bajty odczytanej karty
        /// </summary>
        public EventHandler<byte[]> _onOdebranoCzytnikRS;

        private readonly string _parametry;
        private TcpClient _klientTCP;
        private SerialPort _portRS;
        private Stream _strumien;
        private readonly byte[] _bufor = new byte[256];
        private Task<int> _odczyt;

        public CardReaderLoop(string parametry)
        {
            _parametry = parametry;
        }

        /// <summary>
        /// Tworzy pętlę na łączu z parametrów, uruchamia ją i ustawia jako Instance, zatrzymując
        /// poprzednią
        /// </summary>
        public static CardReaderLoop Start(string parametry)
        {
            _instance?.Stop();
            CardReaderLoop Petla = new CardReaderLoop(parametry);
            _instance = Petla;
            Petla.UruchomWatek("CardReaderLoop");
            return Petla;
        }

        /// <summary>
        /// Kończy pętlę, zamyka łącze i czeka na wątek
        /// </summary>
        public void Stop()
        {
            _Stop = true;
            Rozlacz();
            ZatrzymajWatek();
        }

        protected override void PoZakonczeniu()
        {
            Rozlacz();
            Interlocked.CompareExchange(ref _instance, null, this);
        }

        protected override void Petla()
        {
            try
            {
                if (_strumien == null)
                {
                    Polacz();
                }
                byte[] Karta = OdczytajKarte();
                if (Karta.Length > 0)
                {
                    Log.Info("Odczytano kartę: " + Convert.ToHexString(Karta));
                    _onOdebranoCzytnikRS?.Invoke(this, Karta);
                }
            }
            catch (Exception bt)
            {
                if (!_Stop)
                {
                    Log.Warn("Łącze czytnika " + _parametry + ": " + bt.Message);
                    Rozlacz();
                    Thread.Sleep(1000);
                }
            }
        }

        private void Polacz()
        {
            string[] Czesci = _parametry.Split(',');
            if (Czesci.Length == 2)
            {
                _portRS = new SerialPort(Czesci[0].Trim(), int.Parse(Czesci[1].Trim()), Parity.None, 8, StopBits.One);
                _portRS.Open();
                _strumien = _portRS.BaseStream;
            }
            else
            {
                int Dwukropek = _parametry.LastIndexOf(':');
                _klientTCP = new TcpClient();
                _klientTCP.Connect(_parametry.Substring(0, Dwukropek).Trim(), int.Parse(_parametry.Substring(Dwukropek + 1)));
                _strumien = _klientTCP.GetStream();
            }
        }

        /// <summary>
        /// Czeka na pierwsze bajty karty (do 500 ms), potem dobiera kolejne, aż nastąpi przerwa;
        /// odczyt, który nie doczekał się danych, czeka dalej przy następnym wywołaniu
        /// </summary>
        private byte[] OdczytajKarte()
        {
            List<byte> Karta = new List<byte>();
            int Czekanie = 500;
            while (true)
            {
                _odczyt ??= _strumien.ReadAsync(_bufor, 0, _bufor.Length);
                if (!_odczyt.Wait(Czekanie))
                {
                    return Karta.ToArray();
                }
                int Ilosc = _odczyt.Result;
                _odczyt = null;
                if (Ilosc <= 0)
                {
                    throw new IOException("Czytnik zamknął połączenie");
                }
                Karta.AddRange(new ArraySegment<byte>(_bufor, 0, Ilosc));
                Czekanie = PrzerwaMiedzyKartami;
            }
        }

        private void Rozlacz()
        {
            _strumien = null;
            _odczyt = null;
            _klientTCP?.Dispose();
            _klientTCP = null;
            _portRS?.Dispose();
            _portRS = null;
        }
    }
}
