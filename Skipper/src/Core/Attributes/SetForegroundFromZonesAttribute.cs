/*
 * Binding-change check: when a property is bound to a SignalK path that has zones, it proposes
 * binding another property, named by the constructor argument, to the same path through the
 * zone2color converter.
 */
using System.Linq;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Core.Attributes;

public class SetForegroundFromZonesAttribute(string foregroundExpression) : BindingChangedAttribute
{
    public override BindingChangedCheckResult Check(BindingChangedContext context)
    {
        BindingInfo info = context.Binding;
        System.Collections.Generic.IEnumerable<ControlPropertyInfo> all = context.Properties;

        BindingChangedCheckResult result = new BindingChangedCheckResult();
        ControlPropertyInfo? newProperty = all.FirstOrDefault(u => u.Name == foregroundExpression);
        var zones = Locator.Current.GetService<ISignalKService>().GetPathInfo(info.Path)?.Zones;
        // If the path info or its zones are missing, the lifted comparison is false and nothing is
        // proposed; an empty result also comes back when no property has that name.
        if (zones?.Length > 0 && newProperty != null)
        {
            BindingInfo bindingInfo = new BindingInfo
            {
                Path = info.Path,
                Converter = "zone2color"
            };

            result.ProposedChanges.Add(new ProposedPropertyChange(newProperty, bindingInfo.ToString(), null));
        }

        return result;
    }
}
