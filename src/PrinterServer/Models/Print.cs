/*
 * Names a document and the printer it is meant for.
 */
namespace PrinterServer.Models;

public class Print
{
    public string DocumentName { get; set; }
    public string PrinterName { get; set; }
       
    

}
