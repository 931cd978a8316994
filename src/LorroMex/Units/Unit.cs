/*
 * An empty class: instances hold no data and differ only by reference.
 */
namespace LorroMex.Units
{
	public class Unit
	{
	}
}
