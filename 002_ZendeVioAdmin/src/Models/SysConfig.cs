namespace ZendeVio.Admin.Models
{
    /// <summary>
    /// System setting (Core.Entities.SysConfig) inputs for SysConfigController; fields are copied
    /// onto the entity by name.
    /// </summary>
    public class SysConfig
    {
        public class Input
        {
            public class Create
            {
                public string Key { get; set; }
                public string Value { get; set; }
                public string Memo { get; set; }
            }

            /// <summary>
            /// Update finds the row by Id; UpdateValue finds it by Key and writes Value alone.
            /// </summary>
            public class Update
            {
                public long Id { get; set; }
                public string Key { get; set; }
                public string Value { get; set; }
                public string Memo { get; set; }
            }
        }
    }
}
