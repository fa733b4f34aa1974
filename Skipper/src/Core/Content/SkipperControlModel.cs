/*
 * Builds an Avalonia control of type T from a model and applies the model's settings to it.
 * BuildControl creates a new T whose DataContext is this model, then calls BindProperties.
 * BindProperties applies the horizontal and vertical alignment expressions shared by every control
 * model, then hands the control to the abstract typed overload for the settings specific to the
 * subclass. The static constructor registers enum editors for both alignment types.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Skipper.Core.Attributes;
using Skipper.Core.Content;
using Skipper.Core.Models;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Skipper.Core.Content
{
    public abstract class SkipperControlModel<T> : SkipperControlModel where T : Control, new()
    {
        /// <summary>
        /// A static constructor on a generic class runs once for each closed type T, so these
        /// registrations happen again for every distinct control type that is used.
        /// </summary>
        static SkipperControlModel()
        {
            EditorFactory.Register<HorizontalAlignment>(new EnumEditorFactory<HorizontalAlignment>());
            EditorFactory.Register<VerticalAlignment>(new EnumEditorFactory<VerticalAlignment>());
        }
        [Group(GroupName.Alignment), Binding(false), DefaultValue("Stretch"), DisplayName("Horizontal alignment")]
        public Expression<HorizontalAlignment> HorizontalAlignment { get; set; }
        [Group(GroupName.Alignment), Binding(false), DefaultValue("Stretch"), DisplayName("Vertical alignment")]
        public Expression<VerticalAlignment> VerticalAlignment { get; set; }
        public SkipperControlModel() : base(typeof(T))
        {
        }
        public override Control BuildControl(ControlDefaults defaults)
        {
            // DataContext is set before BindProperties runs, so any bindings made there resolve
            // against this model.
            Control o = new T
            {
                DataContext = this
            };
            BindProperties(o, defaults);
            return o;
        }

        public override void BindProperties(Control obj, ControlDefaults defaults)
        {
            SetPropertyOrBind(HorizontalAlignment, obj, Layoutable.HorizontalAlignmentProperty, defaults, false);
            SetPropertyOrBind(VerticalAlignment, obj, Layoutable.VerticalAlignmentProperty, defaults, false);
            // The cast throws InvalidCastException if the control passed in is not a T, for
            // example a control built by a different model type.
            BindProperties((T)obj, defaults);
        }
        protected abstract void BindProperties(T obj, ControlDefaults defaults);
    }
}
