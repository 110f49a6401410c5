// Stand-in for TextMeshPro's option enums: alignment (a horizontal and a vertical part combined),
// overflow modes, font styles and font weights.
using System;

namespace TMPro
{
    /// <summary>
    /// These use TextMeshPro's numbers, but only some members are defined: its justified, flush and
    /// geometry alignments, overflow modes past Truncate and styles past Strikethrough are absent
    /// here.
    /// </summary>
    public enum HorizontalAlignmentOptions
    {
        Left = 1,
        Center = 2,
        Right = 4,
    }

    public enum VerticalAlignmentOptions
    {
        Top = 256,
        Middle = 512,
        Bottom = 1024,
    }

    /// <summary>One horizontal and one vertical option, or-ed together.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = (int)HorizontalAlignmentOptions.Left | (int)VerticalAlignmentOptions.Top,
        Top = (int)HorizontalAlignmentOptions.Center | (int)VerticalAlignmentOptions.Top,
        TopRight = (int)HorizontalAlignmentOptions.Right | (int)VerticalAlignmentOptions.Top,
        Left = (int)HorizontalAlignmentOptions.Left | (int)VerticalAlignmentOptions.Middle,
        Center = (int)HorizontalAlignmentOptions.Center | (int)VerticalAlignmentOptions.Middle,
        Right = (int)HorizontalAlignmentOptions.Right | (int)VerticalAlignmentOptions.Middle,
        BottomLeft = (int)HorizontalAlignmentOptions.Left | (int)VerticalAlignmentOptions.Bottom,
        Bottom = (int)HorizontalAlignmentOptions.Center | (int)VerticalAlignmentOptions.Bottom,
        BottomRight = (int)HorizontalAlignmentOptions.Right | (int)VerticalAlignmentOptions.Bottom,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public enum FontWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Regular = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        Heavy = 800,
        Black = 900,
    }
}
