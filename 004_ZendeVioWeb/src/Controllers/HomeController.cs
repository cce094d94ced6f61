/*
 * Declares an empty MVC controller deriving from BaseController, with no actions.
 */
using Microsoft.AspNetCore.Mvc;
using ZendeVio.Core.Exceptions;
using ZendeVio.Web.Models;

namespace ZendeVio.Web.Controllers
{
    public class HomeController : BaseController
    {
    }
}
