/*
 * Holds the output shape of a single page record: its id, its title and its content.
 */
namespace ZendeVio.Web.Models
{
	public class FixPage
	{
		public FixPage()
		{
		}

		public class Output
		{
			public Output()
			{
			}

			public class GetOne
			{
				public long Id { get; set; }
				public string Title { get; set; }
				public string Content { get; set; }

				public GetOne()
				{
				}
			}
		}
	}
}
