/*
 * Three-state enum for a slot: disconnected, connected or faulted.
 */
namespace Composition
{
	internal enum SlotKind
	{
		Disconnected,
		Connected,
		Faulted
	}
}
