using System.Windows.Media;

namespace Dornefen.Windows;

/// <summary>
/// How a catalog server is shown: its city, its country and the country's flag, when one exists.
/// </summary>
public sealed record RegionDisplay(string City, string Country, ImageSource? Flag);
