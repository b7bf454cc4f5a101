namespace Instrument
{
    /// <summary>
    /// An entry of an instrument's menu or settings tree: a soft key or a submenu.
    /// </summary>
    public interface ISettingsItem
    {
    }
}
