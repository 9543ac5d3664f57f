namespace ZalnoRia.Core;

/// <summary>
/// Sources of observed values.
/// </summary>
public static class CoreObservable
{
	/// <summary>
	/// Sets a status on its target when applied; a caller may wrap it to change what it sets.
	/// </summary>
	public interface IStatusSource
	{
		void ApplyStatus();
	}
}
