namespace Velvevio {
    public class Enums {
        public class StockEventLog {
            public enum EventType {
                /// <summary>
                /// The OEM stock event that carries the cleaning charge, i.e.
                /// ZendeVio.Core.Enums.Oem.Stock.EventType.開始清消.
                /// </summary>
                Release = (int)ZendeVio.Core.Enums.Oem.Stock.EventType.開始清消,
            }
        }
    }
}
