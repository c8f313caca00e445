/*
 * Two endpoint values that a request can target through BaseRequest.IEndpoint.
 */
namespace SolveTra.Common.Enums;
public enum EndpointsEnum
{
	Solvetra,
	CheckInstalledApps
}
