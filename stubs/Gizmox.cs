/*
 * Plain stand-in for Gizmox.WebGUI's ComboBox: the web UI framework itself is not rebuilt; this
 * holds the four properties that ComboBoxExtensions.TrySetAutoDropDownWidth reads and sets.
 */
namespace Gizmox.WebGUI.Forms
{
    public class ComboBox
    {
        public object DataSource { get; set; }
        public string DisplayMember { get; set; }
        public int Width { get; set; }
        public int DropDownWidth { get; set; }
    }
}
