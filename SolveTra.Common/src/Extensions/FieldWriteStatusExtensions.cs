namespace SolveTra.Common.Extensions;

using SolveTra.Common.Enums;

/// <summary>
/// All checks except IsNone test bits, so several can be true together.
/// </summary>
public static class FieldWriteStatusExtensions
{
	// overall status is SaveSuccessful if SaveSuccessful and Loaded are set
	public static bool IsSaveSuccessful(this FieldWriteStatus status)
	{
		// Needs both bits: 9 passes, but SaveSuccessful|NotLoaded (5) fails.
		return status.HasFlag(FieldWriteStatus.SaveSuccessful) &&
			   status.HasFlag(FieldWriteStatus.Loaded);
	}

	// overall status is SaveFailed if SaveFailed is set, Loaded is ignored here
	public static bool IsSaveFailed(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.SaveFailed);
	}

	// overall status is Loaded if Loaded is set
	public static bool IsLoaded(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.Loaded);
	}

	// overall status is NotLoaded if NotLoaded is set
	public static bool IsNotLoaded(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.NotLoaded);
	}

	// overall status is SaveSuccessful if SaveSuccessful is set
	public static bool IsSaveSuccessfulRegardlessOfLoad(this FieldWriteStatus status)
	{
		// Success and failure bits are independent; 3 passes both this and IsSaveFailed.
		return status.HasFlag(FieldWriteStatus.SaveSuccessful);
	}

	// overall status is SaveFailed if SaveFailed is set
	public static bool IsSaveFailedRegardlessOfLoad(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.SaveFailed);
	}

	// overall status is SaveSuccessful but there was NotLoaded part of the request
	public static bool IsSaveSuccessfulButNotLoaded(this FieldWriteStatus status)
	{
		// Loaded and NotLoaded may both be set; 13 passes this and IsSaveSuccessful.
		return status.HasFlag(FieldWriteStatus.SaveSuccessful) &&
			   status.HasFlag(FieldWriteStatus.NotLoaded);
	}

	// overall status is SaveFailed but at least some of the data was Loaded
	public static bool IsSaveFailedAndLoaded(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.SaveFailed) &&
			   status.HasFlag(FieldWriteStatus.Loaded);
	}

	// overall status is SaveFailed but there was NotLoaded part of the request
	public static bool IsSaveFailedAndNotLoaded(this FieldWriteStatus status)
	{
		return status.HasFlag(FieldWriteStatus.SaveFailed) &&
			   status.HasFlag(FieldWriteStatus.NotLoaded);
	}

	// overall status is None if None is set
	public static bool IsNone(this FieldWriteStatus status)
	{
		// HasFlag(None) is true for every value, so equality is needed here.
		return status == FieldWriteStatus.None;
	}
}
