/*
 * Request that adds a single argument string to the base fields.
 */
namespace SolveTra.Common.Models;
public class MessageRequest : BaseRequest 
{
	public string? Args { get; set; }
}
