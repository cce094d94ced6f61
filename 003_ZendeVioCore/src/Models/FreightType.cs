/*
 * Freight type output listing freightage per area id; the nested Freight is separate from
 * Models.Freight.
 */
namespace ZendeVio.Core.Models;

public class FreightType
{
    public class Output
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<Freight> Freights { get; set; }
    }
    public class Freight
    {
        public long AreaId { get; set; }
        public decimal Freightage { get; set; }
    }
}
