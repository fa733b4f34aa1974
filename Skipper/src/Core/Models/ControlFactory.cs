/*
 * Abstract factory for one kind of control: it builds the editing and preview models and says
 * which parent types it accepts.
 */
using Skipper.Core.Content;
using System;


namespace Skipper.Core.Models
{
    public abstract class ControlFactory
    {
        public string Name { get; protected set; }
        public string Group { get; protected set; }
        public abstract SkipperControlModel BuildControl(SkipperControl control);
        public abstract SkipperControlModel BuildPreviewControl(SkipperControl control);

        /// <summary>
        /// The new control's Type is set to this factory's Name, which links the control back to
        /// the factory that creates it.
        /// </summary>
        public virtual SkipperControl CreateNewControl()
            => new() { Type = this.Name };
        public abstract bool IsParentSupported(Type parentType);

    }
}
