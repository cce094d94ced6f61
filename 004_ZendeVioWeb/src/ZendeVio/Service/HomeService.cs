using System.Data.Entity.Core.Metadata.Edm;
using ZendeVio.Core.Constants;
using ZendeVio.Core.DTO;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models;
using ZendeVio.Core.DTO.Email.Input;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Exceptions;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Models.ExportJson;
using ZendeVio.EasyCard;
using ZendeVio.Infrastructure.Helpers;
using Image = System.Drawing.Image;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;
using System.Net.Http.Headers;
using ZendeVio.Core.DTO.Order.Input;
using ZendeVio.Core.DTO.Order.Output;
namespace ZendeVio.Service
{
    /// <summary>
    /// Declares no members and does not derive from BaseService, so it shares nothing with it.
    /// </summary>
    public class HomeService
    {
    }
}
