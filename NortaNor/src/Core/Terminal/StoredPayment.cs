using LiteDB;

namespace NortaNor.Core.Terminal
{
    /// <summary>
    /// A card-terminal payment kept in TherminalPayments.db.
    /// </summary>
    public class StoredPayment
    {
        public ObjectId Id { get; set; }
        public string TransactionId { get; set; }
    }
}
