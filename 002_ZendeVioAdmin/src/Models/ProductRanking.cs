/*
 * Ranking payloads pair a product MainId with a Sort position; Update also names the existing
 * ranking row by Id.
 */
namespace ZendeVio.Admin.Models;

public class ProductRanking
{
    public class Input
    {
        public class Create
        {
            public long MainId { get; set; }
            public int Sort { get; set; }
        }
        public class Update
        {
            public long Id { get; set; }
            public long MainId { get; set; }
            public int Sort { get; set; }
        }
    }
}
