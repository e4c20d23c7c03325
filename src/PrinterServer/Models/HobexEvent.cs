/*
 * Data carrier for a Hobex event. Object initializers must set the required Event name. The other
 * members hold user, receipt, terminal, host and port, amount, and Hobex receipt and transaction
 * identifiers.
 */
namespace PrinterServer.Models
{
    public class HobexEvent
    {
        public required string Event { get; set; }
        public string UserName { get; set; }
        public long ReceiptId { get; set; }
        public string ReceiptUniqueNumber { get; set; }
        public string TerminalName { get; set; }
        public long? TerminalId { get; set; }
        public string Host { get; set; }
        public int? Port { get; set; }
        public double? Amount { get; set; }
        public string HobexReceiptNo { get; set; }
        public string HobexTransactionId { get; set; }


    }
}
