namespace Composition
{
	internal enum SlotKind
	{
		Alpha,
		Beta,
		Gamma,
		Delta
	}
}
