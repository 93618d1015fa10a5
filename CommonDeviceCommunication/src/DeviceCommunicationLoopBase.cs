using System;
using System.Threading;

namespace CommonDeviceCommunication
{
    /// <summary>
    /// Wspólna podstawa pętli komunikacji z urządzeniem: własny wątek, który działa, dopóki _Stop
    /// nie zostanie ustawione.
    /// </summary>
    public abstract class DeviceCommunicationLoopBase
    {
        /// <summary>
        /// Ustawienie na true kończy pętlę przy najbliższym obrocie
        /// </summary>
        public volatile bool _Stop;

        private Thread _Watek;

        /// <summary>
        /// Jeden obrót pętli: jedna porcja pracy z urządzeniem
        /// </summary>
        protected abstract void Petla();

        /// <summary>
        /// Wywoływane na wątku pętli po jej zakończeniu
        /// </summary>
        protected virtual void PoZakonczeniu()
        {
        }

        protected void UruchomWatek(String Nazwa)
        {
            _Stop = false;
            _Watek = new Thread(() =>
            {
                try
                {
                    while (!_Stop)
                    {
                        Petla();
                    }
                }
                finally
                {
                    PoZakonczeniu();
                }
            });
            _Watek.IsBackground = true;
            _Watek.Name = Nazwa;
            _Watek.Start();
        }

        /// <summary>
        /// Ustawia _Stop i czeka na koniec wątku (nie czeka, gdy wołane z samego wątku pętli)
        /// </summary>
        protected void ZatrzymajWatek()
        {
            _Stop = true;
            if (_Watek != null && _Watek != Thread.CurrentThread)
            {
                _Watek.Join();
            }
        }
    }
}
