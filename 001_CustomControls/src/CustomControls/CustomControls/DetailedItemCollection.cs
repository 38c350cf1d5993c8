/*
 * Typed collection of DetailedItem that adds no members of its own to the generic
 * StateManagedCollection base.
 */
namespace CustomControls
{
    public class DetailedItemCollection : StateManagedCollection<DetailedItem>
    {
    }
}
