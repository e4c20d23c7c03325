// Stand-in for the card-terminal library Hobex.ECR.Terminal(.ZVT), which no registry serves.
// The terminal is a device and is not rebuilt: each terminal (host and port) keeps a journal of
// its transactions in memory and answers from it.
using System.Collections.Concurrent;
using System.Globalization;

namespace Hobex.ECR.Terminal
{
    /// <summary>The terminal's answer to one operation.</summary>
    public class TransactionResponse
    {
        public bool Approved { get; init; }
        public string? Message { get; init; }
        public string? TransactionId { get; init; }
        public string? ReceiptNo { get; init; }
        public decimal? Amount { get; init; }
        public string? MerchantReceipt { get; init; }
        public string? CustomerReceipt { get; init; }
    }
}

namespace Hobex.ECR.Terminal.ZVT
{
    public class ZVTClient : IDisposable
    {
        private static readonly ConcurrentDictionary<string, List<TransactionResponse>> Journals = new();

        private readonly string _terminal;
        private readonly List<TransactionResponse> _journal;

        public ZVTClient(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                throw new ArgumentException("terminal " + host + ":" + port + " cannot be reached");
            }
            _terminal = host + ":" + port;
            _journal = Journals.GetOrAdd(_terminal, _ => new List<TransactionResponse>());
        }

        public Task<TransactionResponse> PurchaseAsync(decimal amount)
        {
            return Task.FromResult(Book("Purchase", amount));
        }

        public Task<TransactionResponse> RefundAsync(decimal amount, string? transactionId)
        {
            return Task.FromResult(Book("Refund " + transactionId, amount));
        }

        public Task<TransactionResponse> ReversalAsync(string? receiptNo)
        {
            lock (_journal)
            {
                var original = _journal.FirstOrDefault(t => t.ReceiptNo == receiptNo);
                if (original == null)
                {
                    return Task.FromResult(new TransactionResponse { Approved = false, Message = "receipt " + receiptNo + " unknown" });
                }
                return Task.FromResult(Book("Reversal " + receiptNo, original.Amount!.Value));
            }
        }

        public Task<TransactionResponse> StatusAsync()
        {
            lock (_journal)
            {
                var last = _journal.LastOrDefault();
                return Task.FromResult(new TransactionResponse
                {
                    Approved = true,
                    Message = "terminal " + _terminal + " ready, " + _journal.Count + " transactions",
                    TransactionId = last?.TransactionId,
                    ReceiptNo = last?.ReceiptNo,
                    Amount = last?.Amount,
                });
            }
        }

        private TransactionResponse Book(string kind, decimal amount)
        {
            if (amount <= 0)
            {
                return new TransactionResponse { Approved = false, Message = "amount " + amount.ToString(CultureInfo.InvariantCulture) + " declined" };
            }
            lock (_journal)
            {
                var receiptNo = (_journal.Count + 1).ToString("D4");
                var transactionId = Guid.NewGuid().ToString("N");
                var receipt = string.Join("\n", kind, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Amount EUR " + amount.ToString("0.00", CultureInfo.InvariantCulture),
                    "Receipt " + receiptNo, "Transaction " + transactionId);
                var response = new TransactionResponse
                {
                    Approved = true,
                    Message = kind + " approved",
                    TransactionId = transactionId,
                    ReceiptNo = receiptNo,
                    Amount = amount,
                    MerchantReceipt = "MERCHANT COPY\n" + receipt,
                    CustomerReceipt = "CUSTOMER COPY\n" + receipt,
                };
                _journal.Add(response);
                return response;
            }
        }

        public void Dispose()
        {
        }
    }
}
