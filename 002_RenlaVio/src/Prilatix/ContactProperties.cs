/*
 * Subclass of ObjectProperties that adds no members of its own.
 */
namespace Prilatix
{
	public class ContactProperties : ObjectProperties
	{
	}
}
