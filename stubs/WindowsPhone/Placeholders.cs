// Placeholders for namespaces that the project's files import but whose types they never use:
// System.Windows.Ink, System.Windows.Media.Animation, System.Windows.Shapes (Silverlight) and
// System.Device.Location (the phone's location API).

namespace System.Windows.Ink
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public sealed class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public sealed class Storyboard
    {
    }
}

namespace System.Windows.Shapes
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public sealed class Ellipse
    {
    }
}

namespace System.Device.Location
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public sealed class GeoCoordinateWatcher
    {
    }
}
