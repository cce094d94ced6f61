/*
 * Defines the create and update forms for admin menu entries. Both carry type, name, parent
 * folder, link, AuthId, target and sort order, and Update also carries the Id of the entry to
 * change.
 */
namespace ZendeVio.Admin.Models
{
    public class SysMenu
    {
        public class Input
        {
            public class Create
            {
                public string Type { get; set; }
                public string Name { get; set; }
                /// <summary>
                /// ParentFolder is a plain long with no nullable form, so an unset parent arrives
                /// as 0.
                /// </summary>
                public long ParentFolder { get; set; }
                public string Link { get; set; }
                public int AuthId { get; set; }
                public string Target { get; set; }
                public int Sort { get; set; }
            }

            public class Update
            {
                public long Id { get; set; }
                public string Type { get; set; }
                public string Name { get; set; }
                public long ParentFolder { get; set; }
                public string Link { get; set; }
                public int AuthId { get; set; }
                public string Target { get; set; }
                public int Sort { get; set; }
            }
        }
    }
}
