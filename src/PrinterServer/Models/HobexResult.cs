/*
 * Result of a Hobex terminal operation. Object initializers must set Type, UserName, ReceiptId and
 * ReceiptUniqueNumber. Transaction id, amount, message, terminal id and the merchant and customer
 * receipt texts are optional.
 */
using Hobex.ECR.Terminal.ZVT;

namespace PrinterServer.Models
{
    public class HobexResult
    {

        public required string Type { get; set; }

        public string TransactionId { get; set; }
        public double? Amount { get; set; }
        public required string UserName { get; set; }
        public required long ReceiptId { get; set; }
        public required string ReceiptUniqueNumber{ get; set; }
        public string Message { get; set; }
        public long? HobexTerminalId { get; set; }
        public string MerchantReceipt { get; set; }
        public string CustomerReceipt { get; set; }

    }
}
