namespace ZendeVio.Admin.WebApi
{
    public partial class OemController : BaseApiController
    {
    }
}
