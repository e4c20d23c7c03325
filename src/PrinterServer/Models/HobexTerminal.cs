/*
 * Pairs a Hobex event with the ZVT terminal client it concerns.
 */
using Hobex.ECR.Terminal.ZVT;


namespace PrinterServer.Models
{
    public class HobexTerminal
    {

        public HobexEvent Event { get; set; }

        public ZVTClient Terminal { get; set; }

        
    }
}
