using Sce.PlayStation.Core;

namespace Tipper
{
	/// <summary>
	/// Layout, physics and progression constants; six by three cells, twenty stages per world
	/// across nine worlds gives 180 stages.
	/// </summary>
	public class Settings
	{

		/// <summary>
		/// Size (length) of a grid cell.
		/// </summary>
		public const float GridCellSize = 1f;

		/// <summary>
		/// Size (depth) of a grid cell.
		/// </summary>
		public const float GridCellDepth = 1f;

		/// <summary>
		/// Number of cells in the grid's length.
		/// </summary>
		public const int GridWidth = 6; 

		/// <summary>
		/// Number of cells in the grid's height.
		/// </summary>
		public const int GridHeight = 3; 

		/// <summary>
		/// Downward acceleration in grid-cell units, with one cell being one unit long.
		/// </summary>
		public const float Gravity = 0.01f;

		/// <summary>
		/// Radius of the ball.
		/// </summary>
		public const float BallRadius = 0.3f;

		/// <summary>
		/// Radius of a sub ball.
		/// </summary>
		public const float SubBallRadius = 0.25f;

		/// <summary>
		/// Thickness of the barriers.
		/// </summary>
		public const float BarrierThickness = 0.075f;

		/// <summary>
		/// The number of levels in each world.
		/// </summary>
		public const int MaxStagesPerWorld = 20;

		public const int NumWorlds = 9;

        public const string VersionNumber = "v1.03";
	}
}
