/*
 * Carries product-relation edits and listings. PostItem sends a set of ids for one product and
 * relation type, UpdateQty sends back full list rows, and Output.ListItem is the row that is
 * listed and posted back.
 */
using ZendeVio.Admin.Models;
using static ZendeVio.Core.Enums.Product;

namespace ZendeVio.Admin.Models;

public class ProductRelation
{
    public class Input
    {
        public class PostItem
        {
            public long ProductId { get; set; }
            public int EN_RelationType { get; set; }
            /// <summary>
            /// List holds the ids that go with ProductId under the one relation type in
            /// EN_RelationType.
            /// </summary>
            public List<long> List { get; set; }
        }
        public class UpdateQty
        {
            public long ProductId { get; set; }
            public int EN_RelationType { get; set; }
            /// <summary>
            /// Reusing the output row type lets the rows a client received, including BundleQty, be
            /// posted back in the same shape.
            /// </summary>
            public List<ProductRelation.Output.ListItem> List { get; set; }
        }

    }

    public class Output
    {
        public class ListItem
        {
            public long Id { get; set; }
            public long RelationId { get; set; }
            public long CategoryId { get; set; }
            public int Sort { get; set; }
            public string ProductCode { get; set; }
            public string Name { get; set; }
            public string CoverImage { get; set; }
            public short Status { get; set; }
            /// <summary>
            /// 組合數量
            /// </summary>
            public int BundleQty { get; set; }
            public int SalePrice { get; set; }
            public int MonthlyCharge { get; set; }
            public int WeeklyCharge { get; set; }
            /// <summary>
            /// Recovery parses this number with Enum.Parse the same way ProductType does in
            /// ProductMain; an undefined number still parses and prints as digits.
            /// </summary>
            public int EN_Recovery { get; set; }
            /// <summary>
            /// 方便前端讀取enum
            /// </summary>
            public Recovery Recovery => (Recovery)Enum.Parse(typeof(Recovery), EN_Recovery.ToString());
            /// <summary>
            /// 產品型態字串
            /// </summary>
            public string RecoveryString => Recovery.ToString();
        }
    }
}
