/*
 * Pairs a postal code with its area name, both as plain settable strings.
 */
namespace ZendeVio.Core.Models
{
	public class PostCode
	{
		public string Zip { get; set; }
		public string Name { get; set; }
	}
}
