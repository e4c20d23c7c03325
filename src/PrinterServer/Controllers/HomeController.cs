/*
 * MVC controller with two actions: Index renders its default view, and Details returns the
 * _Details partial view with the current server time as its only string.
 */
using Microsoft.AspNetCore.Mvc;
using PrinterServer.Models;
using PrinterServer.Services;


namespace PrinterServer.Controllers;

public class HomeController : Controller
{
    
    

    public IActionResult Index()
    {
       
        return View();
    }

    public IActionResult  Details()
    {
        return PartialView("_Details",new string[]{DateTime.Now.ToString()});
    }

 
    


}
