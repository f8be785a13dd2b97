using System;

namespace GraphicsEngine
{
    /// <summary>
    /// Storyboard cues. GetEventItems relies on Generic being followed by nine more generic cues.
    /// </summary>
    public enum GraphicsEventType
    {
        None,
        TransitionIn,
        TransitionOut,
        Generic,
        Generic2,
        Generic3,
        Generic4,
        Generic5,
        Generic6,
        Generic7,
        Generic8,
        Generic9,
        Generic10,
        Continuous,
        DataChangeIn,
        DataChangeOut
    }

    public enum GraphicsTimelineState { None, Running, Holding, Stopped }

    public enum GraphicsFormat { HD720, HD1080, UHD2160 }

    public enum GraphicsQuality { Normal, High }

    public enum GraphicsPixelFormat { BGRA }

    public enum GraphicsSurfaceType { RenderTarget, Read }

    public enum GraphicsEffectType { DropShadow, None }

    public enum GraphicsEffectMode { Replace }

    public enum GraphicsGeometryType { Plane, Cube, Triangle }

    public enum GraphicsFontWeight { Regular = 400, Bold = 700 }

    public enum GraphicsFontStyle { Normal, Italic }

    public enum GraphicsBrushType { Color }

    /// <summary>
    /// Stretched spreads Position 0..1 over all frames; Stepping and Repeating move one frame per
    /// change of Position, and only Repeating wraps past the last frame.
    /// </summary>
    public enum GraphicsBitmapPositionMode { Stretched, Stepping, Repeating }

    /// <summary>
    /// SolidColor fills the bitmap with the HTML colour given as the generator's Value.
    /// </summary>
    public enum GraphicsBitmapGeneratorType { SolidColor }

    public enum GraphicsDataType { Text, Image }

    [Flags]
    public enum GraphicsDataFlags
    {
        None = 0,
        Initial = 1,
        IDField = 2,
        AlwaysCompose = 4
    }

    public enum GraphicsLoggingSeverity { Info, Warning, Error }

    public enum GraphicsTickerDirection { Left, Right, Top, Bottom }

    public enum GraphicsTickerType { Replace, Add }

    public enum GraphicsAutoSize { None, Width, Height }

    public enum GraphicsWordWrapping { Wrap, NoWrap }

    [Flags]
    public enum GraphicsTextEffect
    {
        None = 0,
        SingleLine = 1
    }

    public enum InvalidatedType { None, Render }

    public enum GraphicsXMLFlags { None }

    public enum GraphicsAnimationBuilderType { Transition, Continuous }
}
