/*
 * Settings is 0, so it is the default value of this type.
 */
namespace QualaLix.Model
{
    public enum ShowControls
    {
        Settings = 0,
        Menu = 1
    }
}
