using System;

namespace GraphicsEngine
{
    /// <summary>
    /// A set of named data fields that is changed between BeginUpdate and EndUpdate.
    /// </summary>
    public interface IGraphicsData
    {
        bool Waiting { get; }
        bool HasChanges { get; }
        void BeginUpdate();
        void EndUpdate();
        IGraphicsDataItem GetItem(string name);
        string[] GetNames();
    }

    public interface IGraphicsDataItem
    {
        string Name { get; }
        string Value { get; set; }
        GraphicsDataFlags Flags { get; }
        void SetInitialValue(string value);
        IGraphicsInterface GetInterface(Type t);
    }

    /// <summary>
    /// Work queued on a composition and run on the render thread at its next render pass.
    /// </summary>
    public interface IGraphicsTask
    {
        void Process();
    }

    public interface IGraphicsInterface
    {
    }

    public interface IGraphicsFont : IGraphicsInterface
    {
    }

    public interface IGraphicsObject : IGraphicsInterface
    {
    }

    public interface IGraphicsTicker : IGraphicsInterface
    {
    }

    public interface IGraphicsLogWriter
    {
        void Write(GraphicsLoggingSeverity s, string message);
    }
}
