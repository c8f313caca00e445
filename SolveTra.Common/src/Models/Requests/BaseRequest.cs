/*
 * Base request carrying a request id and the endpoint it targets.
 */
namespace SolveTra.Common.Models;
using SolveTra.Common.Enums;

public class BaseRequest
{
	public string? RequestId { get; set; }
	public EndpointsEnum IEndpoint { get; set; }
} 
