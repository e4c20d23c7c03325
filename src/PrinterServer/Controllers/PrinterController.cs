/*
 * API controller routed at /Printer whose only GET action answers with the constant string
 * "online" and does no other work, so a caller can see that the server responds.
 */
namespace PrinterServer.Controllers;
using Microsoft.AspNetCore.Mvc;



[ApiController]
[Route("[controller]")]
public class PrinterController : ControllerBase
{
    private readonly ILogger<PrinterController> _logger;

    public PrinterController(ILogger<PrinterController> logger)
    {
        _logger = logger;
    }

    [HttpGet]
    public Task<string> GetAsync()
    {

        return Task.FromResult("online");
    }



}
