/*
 * Shared dark palette and fonts. Surfaces step lighter from Bg to Card to Card2; Blue marks the
 * selected sidebar button and the start buttons, and Card2 marks the stop buttons.
 */
using System.Drawing;

// 深色主题：各面板共用的配色，字体与各面板一致用微软雅黑。
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(28, 28, 32);
    public static readonly Color Card = Color.FromArgb(38, 38, 44);
    public static readonly Color Card2 = Color.FromArgb(52, 52, 60);
    public static readonly Color Text = Color.FromArgb(236, 236, 240);
    public static readonly Color Sub = Color.FromArgb(180, 180, 180);
    public static readonly Color Blue = Color.FromArgb(47, 128, 237);
    public static readonly Color White = Color.White;
    public static readonly Color Danger = Color.FromArgb(229, 72, 77);
    public static readonly Color BubbleMe = Color.FromArgb(38, 110, 210);
    public static readonly Color BubbleOther = Color.FromArgb(58, 58, 68);

    /// <summary>
    /// These Font objects are shared by many controls, so no control should dispose them.
    /// </summary>
    public static readonly Font FontTitle = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
    public static readonly Font FontSub = new Font("Microsoft YaHei", 8.5f);
    public static readonly Font FontText = new Font("Microsoft YaHei", 9.5f);
}
