/*
 * Shape of a JSON error body whose message property is shown to callers.
 */
namespace APIClientLibrary
{
	public class CustomError
	{
		public string Message { get; set; }
	}
}
