/*
 * Gives two directions as an enum, with BpmToOneC as zero, kept apart from the Guid values in
 * Constants.Direction.
 */
namespace Integration.BpmOnline.Settings {
	public enum Direction {
		BpmToOneC,
		OneCToBpm
	}
}
