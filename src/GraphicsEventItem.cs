/*
 * Pairs an event type with an optional data name, and formats the pair for display.
 */
namespace GraphicsEngine
{
    public class GraphicsEventItem
    {
        public GraphicsEventType EventType = GraphicsEventType.TransitionIn;
        public string DataName = "";

        public GraphicsEventItem(GraphicsEventType e, string dn = "")
        {
            EventType = e;
            DataName = dn;
        }

        public override string ToString()
        {
            // A null or empty name prints only the type, for example "TransitionIn". Otherwise the
            // name follows in brackets, as in "TransitionIn (name)".
            if (!string.IsNullOrEmpty(DataName))
                return EventType.ToString() + " (" + DataName + ")";
            else
                return EventType.ToString();
        }
    }
}
