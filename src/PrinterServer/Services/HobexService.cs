/*
 * Carries out one card-terminal request from a HobexEvent and always answers it on the hobex web
 * socket. Each public method only picks the ZVTClient call. RunAsync builds an error result, opens
 * a client to the event's host and port, runs the call and copies the response into the result,
 * then sends it as camel-case JSON. Failures to reach the terminal or to send are logged and never
 * thrown.
 */
using System.Text.Json;
using Hobex.ECR.Terminal;
using Hobex.ECR.Terminal.ZVT;
using PrinterServer.Models;

namespace PrinterServer.Services;

/// <summary>
/// Runs a card-terminal operation for a HobexEvent and sends the HobexResult back on the hobex socket.
/// </summary>
public class HobexService
{
    private readonly HobexWebsocketClientService _websocketClient;
    private readonly ILogger<HobexService> _logger;

    public HobexService(HobexWebsocketClientService websocketClient, ILogger<HobexService> logger)
    {
        _websocketClient = websocketClient;
        _logger = logger;
    }

    public Task NewPurchaseAsync(HobexEvent hobexEvent)
    {
        // A missing amount is passed as 0, so the terminal receives a zero purchase and the call
        // does not fail here.
        return RunAsync(hobexEvent, terminal => terminal.PurchaseAsync((decimal)hobexEvent.Amount.GetValueOrDefault()));
    }

    public Task CancelPurchaseAsync(HobexEvent hobexEvent)
    {
        return RunAsync(hobexEvent, terminal => terminal.ReversalAsync(hobexEvent.HobexReceiptNo));
    }

    public Task RefundPurchaseAsync(HobexEvent hobexEvent)
    {
        return RunAsync(hobexEvent, terminal => terminal.RefundAsync((decimal)hobexEvent.Amount.GetValueOrDefault(), hobexEvent.HobexTransactionId));
    }

    public Task StatusAsync(HobexEvent hobexEvent)
    {
        return RunAsync(hobexEvent, terminal => terminal.StatusAsync());
    }

    private async Task RunAsync(HobexEvent hobexEvent, Func<ZVTClient, Task<TransactionResponse>> operation)
    {
        // Type starts as the event plus _error, so an exception anywhere in the terminal step
        // still yields an error answer that carries the receipt identifiers.
        HobexResult result = new HobexResult
        {
            Type = hobexEvent.Event + "_error",
            UserName = hobexEvent.UserName,
            ReceiptId = hobexEvent.ReceiptId,
            ReceiptUniqueNumber = hobexEvent.ReceiptUniqueNumber,
            HobexTerminalId = hobexEvent.TerminalId
        };

        try
        {
            // A missing Port is passed as 0.
            HobexTerminal hobexTerminal = new HobexTerminal
            {
                Event = hobexEvent,
                Terminal = new ZVTClient(hobexEvent.Host, hobexEvent.Port.GetValueOrDefault())
            };
            // Disposes the client once the operation ends, including when it throws.
            using (hobexTerminal.Terminal)
            {
                TransactionResponse response = await operation(hobexTerminal.Terminal);
                // For example, hobex_new_purchase becomes hobex_new_purchase_success when approved
                // and hobex_new_purchase_error when not.
                result.Type = hobexEvent.Event + (response.Approved ? "_success" : "_error");
                result.TransactionId = response.TransactionId;
                result.Amount = (double?)response.Amount;
                result.Message = response.Message;
                result.MerchantReceipt = response.MerchantReceipt;
                result.CustomerReceipt = response.CustomerReceipt;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "hobex " + hobexEvent.Event + " failed");
            result.Message = ex.Message;
        }

        try
        {
            // Camel case gives keys such as type, transactionId and hobexTerminalId. A send
            // failure is only logged, so the caller cannot tell that the answer was lost.
            await _websocketClient.SendAsync(JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "hobex " + hobexEvent.Event + " result not sent");
        }
    }
}
