/*
 * Freight area output: id, name, model number and its list of PostCode entries.
 */
namespace ZendeVio.Core.Models;

public class FreightArea
{
    public class Output
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ModelNo { get; set; }
        public List<PostCode> ZipCodes { get; set; }
    }
}
