/*
 * Plain data holders for a boat picture and its indicator markers. Each marker has X/Y
 * coordinates, a binding string, and a colour and icon for its active and inactive states.
 */
namespace Skipper.Core.Content;

public class BoatAppearanceModel
{
    public string BoatImage { get; set; }
    public List<BoatIndicator> Indicators { get; set; } = new();
}

public class BoatIndicator
{
    public string Binding { get; set; }
    public string Name { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public string ActiveColor { get; set; }
    public string ActiveIcon { get; set; }
    public string InactiveColor { get; set; }
    public string InactiveIcon { get; set; }
}
