/*
 * Models freight types and the charges attached to them. Input has Create (name, status) and
 * Update (adds Id). In Output, ListItem nests each type's freight rows as FreightObj entries,
 * while Item returns only the type's own fields with audit data and no nested charges.
 */
using static ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;

namespace ZendeVio.Admin.Models
{
    public class FreightType
    {
        public FreightType()
        {

        }
        public class Input
        {
            public Input()
            {

            }

            public class Create
            {
                public string Name { get; set; }
                public short Status { get; set; }
            }

            public class Update
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public short Status { get; set; }

                
            }

            #region ctor

            #endregion
        }

        public class Output
        {
            public Output()
            {

            }
            public class ListItem
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public short Status { get; set; }

                /// <summary>
                /// Nested rows let one list response show every area charge for a type without a
                /// second lookup.
                /// </summary>
                public List<FreightObj> Freights { get; set; }
            }

            /// <summary>
            /// Same four fields as Freight.Output.ListItem, but a separate type, so changes to one
            /// do not carry over to the other.
            /// </summary>
            public class FreightObj
            {
                public long Id { get; set; }
                public long TypeId { get; set; }
                public long AreaId { get; set; }
                public decimal Freightage { get; set; }
            }

            /// <summary>
            /// Carries no Freights list; a detail view needs another source to show the type's
            /// charges.
            /// </summary>
            public class Item
            {

                public long Id { get; set; }
                public string Name { get; set; }
                public short Status { get; set; }

                public DateTime CreateDatetime { get; set; }
                public DateTime? ModifyDatetime { get; set; }
                public string CreatorName { get; set; }
                public string ModifierName { get; set; }

                
            }



        }

    }
}
