namespace Skald.Server
{
    /// <summary>One piece of a !skald panel, on its way to the screen.</summary>
    internal sealed class PanelSection
    {
        public string Topic;
        public string Body;
    }
}
