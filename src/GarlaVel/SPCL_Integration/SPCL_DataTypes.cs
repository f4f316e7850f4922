/*
 * Declares three enums for focal spot sizes, error reset kinds and search directions.
 */
namespace GarlaVel
{
	public enum FocalSpot
	{
		None,
		Small,
		Large
	}

	public enum GeneratorErrorResetType
	{
		None = 0,
		Clear,
		Reset,
		Restart
	}

	public enum SearchDirection
	{
		/// <summary>
		/// Up is zero, so a default SearchDirection is Up.
		/// </summary>
		Up = 0,
		Down
	}
}
