/*
 * Declares HomeService as an empty public class with no state or methods; it does not derive from
 * BaseService or any other shown type.
 */
using ZendeVio.Core.Constants;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using Image = System.Drawing.Image;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;
using System.Net.Http.Headers;
namespace ZendeVio.Service
{
    public class HomeService
    {
    }
}
