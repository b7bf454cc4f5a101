/*
 * Hide is 0, so an unset value of this type means hidden.
 */
namespace QualaLix.Model
{
    public enum GraphSelection
    {
        Hide = 0,
        Graph1 = 1,
        Graph2 = 2
    }
}
