/*
 * Holds a single image URL in Url.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Models;

public class Image
{
    public string Url { get; set; }
}
