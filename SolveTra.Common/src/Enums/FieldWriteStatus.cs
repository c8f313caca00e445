/*
 * Bit flags that are combined to record the save outcome and the load state together.
 */
namespace SolveTra.Common.Enums;
using System;

[Flags]
public enum FieldWriteStatus
{
	None = 0,
	SaveSuccessful = 1,
	SaveFailed = 1 << 1,
	NotLoaded = 1 << 2,
	Loaded = 1 << 3
}
